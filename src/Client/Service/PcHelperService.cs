/*
 * Runs as a Windows service that starts and tracks client processes and screen helpers in user
 * sessions, without showing any UI itself. Run hands ServiceMain to the service control
 * dispatcher. ServiceMain adopts clients that are already running, starts a named-pipe listener
 * thread, and then blocks until Handler or a successful update install sets the stop event. Each
 * pipe connection is served on its own task, and Handle acts on the caller's OS-reported process
 * and session. All per-session state lives in s_sessions and is only touched under s_lock.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using ObvaRio.Common;
using Win7 = ObvaRio.Win7.Win7Compat;

namespace ObvaRio.Client.Service;

/// <summary>윈도우 서비스 본체. 프로그램을 시키는 쪽이며 스스로는 화면도 키도 보지 않는다.</summary>
internal static class PcHelperService
{
    /// <summary>
    /// Set by Handler on stop or shutdown, or by Serve after an update install; ServiceMain waits
    /// on it.
    /// </summary>
    private static readonly ManualResetEventSlim s_stop = new();
    /// <summary>
    /// Cancelled once at shutdown to end PipeLoop, including a pending connection wait or retry
    /// delay.
    /// </summary>
    private static readonly CancellationTokenSource s_cts = new();
    /// <summary>
    /// Delegates are kept in static fields so they stay alive while native code holds function
    /// pointers to them.
    /// </summary>
    private static readonly ServiceNative.ServiceMainProc s_main = ServiceMain;
    private static readonly ServiceNative.HandlerEx s_handler = Handler;

    // ── 연결된 세션 ──────────────────────────────────────────────
    private sealed class SessionState
    {
        /// <summary>
        /// Helper stays null until a client first asks for one; Clients holds each process launched
        /// or adopted in the session, with an open handle used to detect its exit.
        /// </summary>
        public HelperProcess? Helper;
        public readonly List<(int Pid, IntPtr Process)> Clients = new();
    }

    /// <summary>
    /// Guards s_sessions and every SessionState in it, including helper creation.
    /// </summary>
    private static readonly object s_lock = new();
    /// <summary>
    /// Keyed by Windows session id; entries are created on demand and removed on logoff or
    /// shutdown.
    /// </summary>
    private static readonly Dictionary<int, SessionState> s_sessions = new();

    // ── 진입점 ───────────────────────────────────────────────────

    public static int Run()
    {
        // The dispatcher table ends with a default entry, which the API needs as its terminator.
        var table = new ServiceNative.SERVICE_TABLE_ENTRY[] { new ServiceNative.SERVICE_TABLE_ENTRY
        {
            lpServiceName = "ObvaRio",
            lpServiceProc = Marshal.GetFunctionPointerForDelegate(s_main),
        }, default };
        // Blocks until the service stops; a false result, such as when the process was not started
        // by the service control manager, returns the Win32 error as the exit code.
        return ServiceNative.StartServiceCtrlDispatcherW(table)
            ? 0
            : Marshal.GetLastWin32Error();
    }

    private static IntPtr s_statusHandle;
    /// <summary>
    /// Volatile because Serve sets it on a pool thread and ServiceMain reads it after the stop
    /// wait.
    /// </summary>
    private static volatile bool s_restartForUpdate;
    /// <summary>
    /// Increments across every pending report and is never reset, so each later pending report
    /// carries a larger checkpoint.
    /// </summary>
    private static uint s_checkpoint;

    private const uint ServiceControlInterrogate = 4;
    private const uint ErrorServiceSpecificError = 1066;
    private const uint TokenAllAccess = 0xF01FF;
    private const uint MaximumAllowed = 0x02000000;

    private static void ServiceMain(int argc, IntPtr argv)
    {
        s_statusHandle = ServiceNative.RegisterServiceCtrlHandlerExW(
            "ObvaRio", s_handler, 0);
        // Without a status handle nothing can be reported, so the service just returns.
        if (s_statusHandle == 0) return;
        Report(ServiceNative.SERVICE_START_PENDING);

        Log($"서비스 시작 {AutoUpdater.CurrentVersion}");
        // Runs before the pipe opens, so clients left from a previous service run already pass
        // IsOurClient when they call in.
        AdoptRunningClients();
        // Cleanup of leftover update backups is best effort.
        try { AutoUpdater.DeleteBackups(ServiceInfo.InstallDir); }
        catch (Exception) { }

        var pipeThread = new Thread(PipeLoop)
        {
            IsBackground = true, Name = "TELBENEX 서비스 파이프",
        };
        pipeThread.Start();

        Report(ServiceNative.SERVICE_RUNNING);
        // Blocks here for the whole running life of the service.
        s_stop.Wait();

        // 종료 — 진행 중이던 일을 마무리하고 화면 도우미를 끈다.
        s_cts.Cancel();
        SessionState[] remaining;
        lock (s_lock)
        {
            // The snapshot and clear happen under the lock, and the closing happens outside it,
            // because each helper Close may wait up to five seconds; Parallel.ForEach lets those
            // waits overlap.
            remaining = s_sessions.Values.ToArray();
            s_sessions.Clear();
        }
        Report(ServiceNative.SERVICE_STOP_PENDING);
        Parallel.ForEach(remaining, CloseSession);
        Log(s_restartForUpdate ? "업데이트 설치 → 서비스 다시 시작" : "서비스 멈춤");
        // After an update install, the stop is reported with ERROR_SERVICE_SPECIFIC_ERROR and
        // specific code 1 instead of a clean 0/0 exit.
        Report(ServiceNative.SERVICE_STOPPED,
            win32Exit: s_restartForUpdate ? ErrorServiceSpecificError : 0,
            specificExit: s_restartForUpdate ? 1u : 0u);
    }

    /// <summary>
    /// Runs on the dispatcher's thread and returns at once; slow work is moved elsewhere.
    /// </summary>
    private static uint Handler(uint control, uint eventType, IntPtr eventData, IntPtr context)
    {
        switch (control)
        {
            case ServiceNative.SERVICE_CONTROL_STOP:
            case ServiceNative.SERVICE_CONTROL_SHUTDOWN:
                Report(ServiceNative.SERVICE_STOP_PENDING);
                // Reporting stop-pending here and then signalling leaves the slow teardown to
                // ServiceMain.
                s_stop.Set();
                return 0;

            case ServiceNative.SERVICE_CONTROL_SESSIONCHANGE:
                // 세션이 닫히면 그 안에 있던 프로그램도 대개 목숨이 다한다.
                if (eventType == ServiceNative.WTS_SESSION_LOGOFF && eventData != 0)
                {
                    // eventData points to a WTSSESSION_NOTIFICATION, and offset 4 skips its size
                    // field to reach the session id. Cleanup runs on the pool because closing a
                    // helper can block.
                    var session = Marshal.ReadInt32(eventData, 4);
                    _ = Task.Run(() => ForgetSession(session));
                }
                return 0;

            // Interrogate needs no action, only a success result.
            case ServiceControlInterrogate:
                return 0;

            // Every other control is refused.
            default:
                return ServiceNative.ERROR_CALL_NOT_IMPLEMENTED;
        }
    }

    /// <summary>
    /// Only the running state advertises the stop, shutdown and session-change controls, so pending
    /// and stopped states accept none. For example, a first start-pending report sends checkpoint 1
    /// with a 15 s hint, and running sends 0 and 0.
    /// </summary>
    private static void Report(uint state, uint win32Exit = 0, uint specificExit = 0)
    {
        var checkpointed = state is ServiceNative.SERVICE_START_PENDING
            or ServiceNative.SERVICE_STOP_PENDING;
        var status = new ServiceNative.SERVICE_STATUS
        {
            dwServiceType = ServiceNative.SERVICE_WIN32_OWN_PROCESS,
            dwCurrentState = state,
            dwControlsAccepted = state == ServiceNative.SERVICE_RUNNING
                ? ServiceNative.SERVICE_ACCEPT_STOP | ServiceNative.SERVICE_ACCEPT_SHUTDOWN |
                  ServiceNative.SERVICE_ACCEPT_SESSIONCHANGE
                : 0,
            dwWin32ExitCode = win32Exit,
            dwServiceSpecificExitCode = specificExit,
            // 진행 중인 시작·중지는 진행 지점을 보내야 화면이 넘어간다.
            dwCheckPoint = checkpointed ? ++s_checkpoint : 0,
            dwWaitHint = checkpointed ? 15_000u : 0,
        };
        ServiceNative.SetServiceStatus(s_statusHandle, ref status);
    }

    // ── 세션 정리 ────────────────────────────────────────────────

    private static void ForgetSession(int session)
    {
        // Only the caller that actually removes the entry closes it, so logoff cleanup and
        // shutdown cannot close the same session twice.
        SessionState? removed;
        lock (s_lock)
            if (!s_sessions.Remove(session, out removed)) return;
        CloseSession(removed);
    }

    /// <summary>
    /// Closes handles only; the client processes themselves are left running.
    /// </summary>
    private static void CloseSession(SessionState s)
    {
        s.Helper?.Close();
        foreach (var (_, handle) in s.Clients) ServiceNative.CloseHandle(handle);
    }

    // ── 서비스가 다시 시작됐을 때 남아 있는 프로그램을 받아들인다 ──

    private static void AdoptRunningClients()
    {
        try
        {
            // Matches by executable name, then filters: session 0 and this process are skipped,
            // the main module must be the installed exe, and helper processes are left out.
            foreach (var p in Process.GetProcessesByName(
                Path.GetFileNameWithoutExtension(ServiceInfo.ExeName)))
            {
                // Each Process object is disposed. A failure on one process, such as being denied
                // access to MainModule, only skips that process.
                using (p)
                try
                {
                    if (p.SessionId == 0 || p.Id == Environment.ProcessId) continue;
                    if (!string.Equals(p.MainModule?.FileName, ServiceInfo.InstalledExe,
                            StringComparison.OrdinalIgnoreCase)) continue;
                    if (ClientCheck.IsHelperProcess(p.Id)) continue;
                    // SYNCHRONIZE is needed so WaitForSingleObject in IsOurClient can see when the
                    // process exits.
                    var handle = ServiceNative.OpenProcess(
                        ServiceNative.PROCESS_QUERY_LIMITED_INFORMATION |
                        ServiceNative.SYNCHRONIZE, false, p.Id);
                    if (handle == 0) continue;
                    lock (s_lock)
                    {
                        if (!s_sessions.TryGetValue(p.SessionId, out var s))
                            s_sessions[p.SessionId] = s = new();
                        s.Clients.Add((p.Id, handle));
                    }
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
    }

    // ── 지킴이 파이프 ────────────────────────────────────────────

    private static void PipeLoop()
    {
        var token = s_cts.Token;
        var first = true;
        while (!token.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // Only the first instance asks for FirstPipeInstance, so startup fails if another
                // process already owns the pipe name; later instances join the existing one.
                // Access comes from ServiceInfo.PipeAcl.
                pipe = ObvaRio.Win7.Win7Compat.CreatePipe("ObvaRio.Service.v1", PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : 0),
                    0, 0, ServiceInfo.PipeAcl());
                first = false;
                // Blocks this thread until a client connects or shutdown cancels.
                pipe.WaitForConnectionAsync(token).GetAwaiter().GetResult();
                var connected = pipe;
                // Clearing the local hands ownership to Serve, so the finally block does not
                // dispose the connected pipe.
                pipe = null;
                _ = Task.Run(() => Serve(connected));
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e)
            {
                Log("파이프 오류: " + e.Message);
                // A one-second pause keeps a lasting creation error from spinning; cancellation
                // during the pause ends the loop.
                try { Task.Delay(1000, token).Wait(token); }
                catch (OperationCanceledException) { break; }
            }
            finally { pipe?.Dispose(); }
        }
    }

    private static void Serve(NamedPipeServerStream pipe)
    {
        using (pipe)
        try
        {
            // A caller has ten seconds to send its request. When the deadline fires, the pipe is
            // disposed and the blocked read throws, which is caught below as a quiet disconnect.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var registration = deadline.Token.Register(() =>
            {
                try { pipe.Dispose(); } catch { }
            });
            // The pid comes from the pipe handle and the session from that pid, not from anything
            // the caller sends.
            try
            {
                // 누가 말을 걸었는지는 시스템이 안다.
                if (!ServiceNative.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var pid)
                    || !ServiceNative.ProcessIdToSessionId(pid, out var session))
                    return;
                // The request is one command byte followed by a length-limited UTF-8 string. The
                // reply is a status byte (0 ok, 1 failed), a 32-bit value and a message string.
                using var reader = new BinaryReader(pipe, System.Text.Encoding.UTF8, leaveOpen: true);
                var command = (ServiceCommand)reader.ReadByte();
                var argument = ServiceInfo.ReadString(reader, ServiceInfo.MaxArgumentBytes + 4096);
                // The deadline is dropped once the request is read, so a slow Handle, such as an
                // install, is not cut off.
                registration.Dispose();

                var (ok, value, message) = Handle(command, argument, pid, session);

                using var writer = new BinaryWriter(pipe, System.Text.Encoding.UTF8, leaveOpen: true);
                writer.Write((byte)(ok ? 0 : 1));
                writer.Write(value);
                ServiceInfo.WriteString(writer, message);
                writer.Flush();

                // 답을 읽히고 나서, 교체는 서비스가 끝나면서 맡는다.
                if (ok && command == ServiceCommand.InstallUpdate)
                {
                    // The flag is set before signalling, so ServiceMain, which wakes on s_stop,
                    // reports the restart exit code.
                    s_restartForUpdate = true;
                    s_stop.Set();
                }
            }
            finally
            {
                registration.Dispose();
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidDataException)
        {
            // 이웃이 중간에 끊거나 정한 것이 아닌 말을 보낸 경우 — 서비스에는 흔들림이 없다.
        }
        catch (Exception e)
        {
            // Any other failure is logged; the using still closes the connection.
            Log("요청 처리 오류: " + e.Message);
        }
    }

    // ── 부탁 하나 ────────────────────────────────────────────────

    private static (bool Ok, int Value, string Message) Handle(ServiceCommand command,
        string argument, int callerPid, int session)
    {
        // 서비스가 직접 있는 세션에는 UI가 없다 — 0은 늘 이 경우로 들어온다.
        if (session == 0) return (false, 0, "서비스 세션에서는 쓸 수 없습니다");

        // Value carries the launched client pid for Launch and the helper pid for AttachHelper;
        // otherwise it is 0.
        switch (command)
        {
            case ServiceCommand.Launch:
                // Launch is the only command open to processes the service did not start, so it
                // checks the caller's user instead.
                if (!ClientCheck.SameUserAsSession(callerPid, session))
                    return (false, 0, "이 세션의 사용자가 아닙니다");
                // Each space-separated word must be in ServiceInfo.LaunchArgs, and an empty
                // argument passes. For example, "a b" is refused if b is not listed.
                if (argument.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Any(a => !ServiceInfo.LaunchArgs.Contains(a)))
                    return (false, 0, "인자가 잘못되었습니다");
                return LaunchClient(session, argument);

            case ServiceCommand.AttachHelper:
                // 서비스가 띄우지 않은 프로그램은 화면 도우미를 받지 못한다
                if (!IsOurClient(session, callerPid))
                    return (false, 0, "서비스가 띄운 프로그램이 아닙니다");
                // EnsureHelper reuses a live helper or starts a new one, and returns null only
                // when starting fails.
                var helper = EnsureHelper(session);
                return helper != null
                    ? (true, helper.Pid, "")
                    : (false, 0, "화면 도우미를 띄우지 못했습니다");

            case ServiceCommand.SecureAttention:
                if (!IsOurClient(session, callerPid))
                    return (false, 0, "서비스가 띄운 프로그램이 아닙니다");
                // Sends the secure attention sequence (Ctrl+Alt+Del); the false argument is the
                // form used when calling from a service.
                ServiceNative.SendSAS(false);
                return (true, 0, "");

            case ServiceCommand.InstallUpdate:
                // 고객 프로그램은 파일에 닿을 수 없으니 서비스가 직접 설치한다
                if (!IsOurClient(session, callerPid))
                    return (false, 0, "서비스가 띄운 프로그램이 아닙니다");
                // Returns null on success or a message on failure; success makes Serve stop the
                // service for the restart.
                var failure = ServiceUpdater.Install(argument);
                if (failure != null) Log("업데이트 설치 실패: " + failure);
                return failure == null ? (true, 0, "") : (false, 0, failure);

            default:
                return (false, 0, "모르는 명령");
        }
    }

    /// <summary>
    /// Exited clients are pruned first, so a pid reused by a new process after the original exited
    /// no longer matches.
    /// </summary>
    private static bool IsOurClient(int session, int pid)
    {
        lock (s_lock)
        {
            if (!s_sessions.TryGetValue(session, out var s)) return false;
            s.Clients.RemoveAll(c =>
            {
                // Any result other than WAIT_TIMEOUT, whether signaled or failed, counts as gone,
                // and its handle is closed.
                if (ServiceNative.WaitForSingleObject(c.Process, 0) != ServiceNative.WAIT_TIMEOUT)
                {
                    ServiceNative.CloseHandle(c.Process);
                    return true;
                }
                return false;
            });
            return s.Clients.Any(c => c.Pid == pid);
        }
    }

    // ── 고객 프로그램을 그 세션의 사용자로 띄운다 ───────────────

    private static (bool Ok, int Value, string Message) LaunchClient(int session,
        string arguments)
    {
        // Fails when no user is logged on in that session.
        if (!ServiceNative.WTSQueryUserToken(session, out var userToken))
            return (false, 0, "이 세션의 사용자를 찾지 못했습니다");

        var elevatedToken = IntPtr.Zero;
        var environment = IntPtr.Zero;
        try
        {
            // 제한된 관리자 토큰이면 연결된 승격 토큰으로, 아니면 높은 무결성으로 올려 띄운다.
            var processToken = userToken;
            // A UAC-filtered admin gets its linked full token. Otherwise ClientCheck.RaiseToHigh
            // may return a raised copy, and if it returns null the plain user token is used.
            // elevatedToken holds whichever extra token must be closed later.
            if (ServiceNative.GetTokenInformation(userToken,
                    ServiceNative.TokenElevationType, out int elevation, sizeof(int), out _)
                && elevation == ServiceNative.TokenElevationTypeLimited
                && ServiceNative.GetTokenInformation(userToken,
                    ServiceNative.TokenLinkedToken, out elevatedToken, IntPtr.Size, out _)
                && elevatedToken != 0)
            {
                processToken = elevatedToken;
            }
            else if (ClientCheck.RaiseToHigh(userToken) is { } raised)
            {
                processToken = elevatedToken = raised;
            }

            // The block is passed with CREATE_UNICODE_ENVIRONMENT and freed in finally.
            environment = ClientCheck.CleanEnvironment(userToken);

            var exe = ServiceInfo.InstalledExe;
            // CreateProcessAsUserW may write into the command-line buffer, so it gets a
            // StringBuilder. TrimEnd drops the trailing space when arguments are empty, giving
            // "\"exe\" --from-service".
            var full = new System.Text.StringBuilder($"\"{exe}\" --from-service {arguments}".TrimEnd());
            // winsta0\default is the session's interactive desktop.
            var startup = new ServiceNative.STARTUPINFO
            {
                cb = Marshal.SizeOf<ServiceNative.STARTUPINFO>(),
                lpDesktop = "winsta0\\default",
            };
            if (!ServiceNative.CreateProcessAsUserW(processToken, exe, full,
                    0, 0, false,
                    ServiceNative.CREATE_UNICODE_ENVIRONMENT,
                    environment, ServiceInfo.InstallDir, ref startup, out var pi))
            {
                return (false, 0, "고객 프로그램을 띄우지 못했습니다 ("
                    + Marshal.GetLastWin32Error() + ")");
            }
            // Only the process handle is kept; the thread handle is not needed.
            ServiceNative.CloseHandle(pi.hThread);

            lock (s_lock)
            {
                if (!s_sessions.TryGetValue(session, out var s))
                    s_sessions[session] = s = new();
                // The process handle is stored so IsOurClient can detect exit. A live helper
                // learns the new pid right away, while a helper started later gets all known pids
                // in EnsureHelper.
                s.Clients.Add((pi.dwProcessId, pi.hProcess));
                var helper = s.Helper;
                if (helper is { Alive: true }) helper.Allow(pi.dwProcessId);
            }
            // The label only separates the linked-token case from every other path.
            Log($"고객 프로그램 띄움 (세션 {session}" +
                (elevation == ServiceNative.TokenElevationTypeLimited ? ", 관리자 권한(UAC)" : ", 높은 무결성") + ")");
            return (true, pi.dwProcessId, "");
        }
        finally
        {
            // Cleanup runs on every return path, including a failed launch.
            if (environment != 0) Marshal.FreeHGlobal(environment);
            if (elevatedToken != 0) ServiceNative.CloseHandle(elevatedToken);
            ServiceNative.CloseHandle(userToken);
        }
    }

    // ── 화면 도우미 ──────────────────────────────────────────────

    private static HelperProcess? EnsureHelper(int session)
    {
        // The whole check-and-start runs under s_lock, so two callers cannot start two helpers for
        // one session; other lock users wait while a helper starts.
        lock (s_lock)
        {
            if (!s_sessions.TryGetValue(session, out var s))
                s_sessions[session] = s = new();
            var helper = s.Helper;
            if (helper is { Alive: true }) return helper;
            // A dead helper is closed first so its handles are released.
            s.Helper?.Close();
            s.Helper = StartHelper(session);
            if (s.Helper != null)
                foreach (var c in s.Clients) s.Helper.Allow(c.Pid);
            return s.Helper;
        }
    }

    /// <summary>서비스 토큰을 복사해 그 세션에 화면 도우미를 띄운다.</summary>
    private static HelperProcess? StartHelper(int session)
    {
        // Every handle starts at 0 so finally closes only what was opened. writePipe is zeroed
        // once a FileStream owns it.
        IntPtr ourToken = 0, helperToken = 0, readPipe = 0, writePipe = 0;
        try
        {
            // 이 서비스의 토큰을 복사해 그 세션으로 옮긴다.
            if (!ServiceNative.OpenProcessToken(ServiceNative.GetCurrentProcess(),
                    TokenAllAccess, out ourToken)
                || !ServiceNative.DuplicateTokenEx(ourToken,
                    MaximumAllowed, 0, (int)ServiceNative.SecurityImpersonation,
                    ServiceNative.TokenPrimary, out helperToken)
                || !ServiceNative.SetTokenInformation(helperToken,
                    ServiceNative.TokenSessionId, ref session, sizeof(int)))
            {
                // A failure in any of the three token calls is logged with the last Win32 error.
                Log("화면 도우미 토큰 오류 " + Marshal.GetLastWin32Error());
                return null;
            }

            // Both pipe ends are created inheritable. The write end is then made non-inheritable,
            // so the helper inherits only the read end as its stdin.
            var security = new ServiceNative.SECURITY_ATTRIBUTES
            {
                nLength = Marshal.SizeOf<ServiceNative.SECURITY_ATTRIBUTES>(),
                bInheritHandle = 1,
            };
            if (!ServiceNative.CreatePipe(out readPipe, out writePipe, ref security, 0)
                || !ServiceNative.SetHandleInformation(writePipe,
                    ServiceNative.HANDLE_FLAG_INHERIT, 0))
                return null;

            var exe = ServiceInfo.InstalledExe;
            var full = new System.Text.StringBuilder($"\"{exe}\" --desktop-helper");
            var startup = new ServiceNative.STARTUPINFO
            {
                cb = Marshal.SizeOf<ServiceNative.STARTUPINFO>(),
                lpDesktop = "winsta0\\default",
                dwFlags = ServiceNative.STARTF_USESTDHANDLES,
                hStdInput = readPipe,
            };
            // bInheritHandles is true so the read end passes to the helper. CREATE_NO_WINDOW
            // starts it without a console, and no environment block is given.
            if (!ServiceNative.CreateProcessAsUserW(helperToken, exe, full,
                    0, 0, true,
                    ServiceNative.CREATE_NO_WINDOW,
                    0, ServiceInfo.InstallDir, ref startup, out var pi))
            {
                Log("화면 도우미를 띄우지 못함 " + Marshal.GetLastWin32Error());
                return null;
            }
            ServiceNative.CloseHandle(pi.hThread);
            // The write end becomes the command channel used by HelperProcess.Allow.
            var input = new FileStream(
                new Microsoft.Win32.SafeHandles.SafeFileHandle(writePipe, ownsHandle: true),
                FileAccess.Write);
            writePipe = 0;
            Log($"화면 도우미 띄움 (세션 {session})");
            return new HelperProcess(pi.dwProcessId, pi.hProcess, input);
        }
        finally
        {
            // The parent's copy of the read end is closed after launch; the helper keeps its
            // inherited one.
            if (readPipe != 0) ServiceNative.CloseHandle(readPipe);
            if (writePipe != 0) ServiceNative.CloseHandle(writePipe);
            if (helperToken != 0) ServiceNative.CloseHandle(helperToken);
            if (ourToken != 0) ServiceNative.CloseHandle(ourToken);
        }
    }

    // ── 기록 ─────────────────────────────────────────────────────

    public static void Log(string message)
    {
        try
        {
            // Serializes writes from pipe tasks and service threads. Once the log exceeds
            // 1,000,000 bytes it is moved to service.log.old, replacing the previous one. All
            // failures are swallowed.
            lock (s_logLock)
            {
                var dir = ServiceInfo.ServiceDataDir;
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "service.log");
                if (File.Exists(path) && new FileInfo(path).Length > 1_000_000)
                    File.Move(path, path + ".old", overwrite: true);
                File.AppendAllText(path,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
            }
        }
        catch (Exception) { }
    }

    private static readonly object s_logLock = new();

    // ── 화면 도우미의 얼굴 ──────────────────────────────────────

    private sealed class HelperProcess
    {
        private readonly IntPtr process;
        private readonly FileStream input;

        public HelperProcess(int pid, IntPtr process, FileStream input)
        {
            this.process = process;
            this.input = input;
            Pid = pid;
        }

        public int Pid { get; }
        /// <summary>
        /// WAIT_TIMEOUT on a zero-length wait means the process has not exited.
        /// </summary>
        public bool Alive => ServiceNative.WaitForSingleObject(process, 0) == ServiceNative.WAIT_TIMEOUT;

        public void Allow(int clientPid)
        {
            try
            {
                // One ASCII line per client, such as "allow 1234\n", flushed at once. An
                // IOException, for example from a helper that has exited, is ignored.
                var line = System.Text.Encoding.ASCII.GetBytes($"allow {clientPid}\n");
                input.Write(line);
                input.Flush();
            }
            catch (IOException) { }
        }

        public void Close()
        {
            // Closing stdin ends the helper's input. The helper then has five seconds to exit (0
            // is WAIT_OBJECT_0) before it is terminated with code 1.
            try { input.Dispose(); } catch (IOException) { }
            if (ServiceNative.WaitForSingleObject(process, 5000) != 0)
                ServiceNative.TerminateProcess(process, 1);
            ServiceNative.CloseHandle(process);
        }
    }
}
