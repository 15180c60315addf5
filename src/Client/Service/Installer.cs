using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using ObvaRio.Client.Network;
using ObvaRio.Client.Platform;
using ObvaRio.Common;

namespace ObvaRio.Client.Service;

internal enum InstallResult
{
    Installed,
    Declined,
    Failed,
}

/// <summary>
/// 서비스 설치·제거. 프로그램을 설치 폴더에 복사하고, 자동 시작 서비스 "ObvaRio"를 등록해 띄우고,
/// 제거 항목을 쓴다. 서비스가 실패 코드로 멈추면(업데이트 설치 뒤) 복구 설정이 다시 띄운다.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Installer
{
    private const int ErrorCancelled = 1223;
    private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(20);

    /// <summary>관리자 권한으로 설치한다. 성공이면 null, 아니면 이유.</summary>
    public static string? Install()
    {
        if (!Elevation.IsElevated) return "관리자 권한이 필요합니다";
        try
        {
            var stopError = StopService();
            if (stopError is not null) return stopError;
            CopyProgram(AppContext.BaseDirectory, ServiceInfo.InstallDir);
            var serviceError = RegisterService();
            if (serviceError is not null) return serviceError;
            AllowServiceSas();
            WriteUninstallEntry(ObvaRio.Shared.UpdateManifest.Describe(AutoUpdater.CurrentVersion));
            return StartService();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return "설치 폴더에 쓰지 못했습니다 (" + e.Message + ")";
        }
    }

    /// <summary>이 프로그램을 --install로 관리자 권한으로 띄워 설치를 맡긴다.</summary>
    public static InstallResult InstallWithElevation()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--install")
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            if (process is null) return InstallResult.Failed;
            process.WaitForExit();
            return process.ExitCode == 0 ? InstallResult.Installed : InstallResult.Failed;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
        {
            return InstallResult.Declined;
        }
        catch (Win32Exception)
        {
            return InstallResult.Failed;
        }
    }

    /// <summary>
    /// 서비스를 멈추고 지운 뒤 제거 항목과 설치 폴더를 지운다. 성공이면 null, 아니면 이유.
    /// interactive면 관리자 권한이 없을 때 --remove-service로 권한을 받아 다시 한다.
    /// </summary>
    public static string? Uninstall(bool interactive)
    {
        if (!Elevation.IsElevated)
        {
            if (!interactive) return "관리자 권한이 필요합니다";
            try
            {
                // The elevated run is told this process's id: it leaves it running to show the result, and the
                // install folder goes after it has exited.
                using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"--remove-service {Environment.ProcessId}")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                });
                process?.WaitForExit();
                if (process?.ExitCode != 0) return "서비스를 지우지 못했습니다";
                ForgetUser();
                return null;
            }
            catch (Win32Exception e)
            {
                return e.NativeErrorCode == ErrorCancelled ? "Windows 확인 창에서 [예]를 누르지 않았습니다" : e.Message;
            }
        }

        var error = StopService() ?? DeleteService();
        if (error is not null) return error;
        ForgetUser();
        var caller = CallerId();
        EndOtherCopies(caller);
        try
        {
            // A setup program's entry belongs to its own uninstaller, which removes it.
            if (!ServiceInfo.InstalledBySetup)
                Registry.LocalMachine.DeleteSubKeyTree(ServiceInfo.UninstallKey, throwOnMissingSubKey: false);
            if (Directory.Exists(ServiceInfo.ServiceDataDir))
                Directory.Delete(ServiceInfo.ServiceDataDir, recursive: true);
            DeleteInstallDir(caller);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return "파일을 지우지 못했습니다 (" + e.Message + ")";
        }
    }

    /// <summary>설치 프로그램이 남긴 제거 명령을 실행하고 끝나기를 기다린다.</summary>
    public static bool RunSetupUninstaller()
    {
        var command = ServiceInfo.SetupUninstallCommand();
        if (command is null) return false;
        // The command is "path" args or path args, as setup programs write it.
        string file, arguments;
        if (command.StartsWith('"'))
        {
            var end = command.IndexOf('"', 1);
            if (end < 0) return false;
            file = command[1..end];
            arguments = command[(end + 1)..].Trim();
        }
        else
        {
            var space = command.IndexOf(' ');
            file = space < 0 ? command : command[..space];
            arguments = space < 0 ? "" : command[(space + 1)..];
        }
        try
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = true });
            process?.WaitForExit();
            return process?.ExitCode == 0;
        }
        catch (Win32Exception) { return false; }
    }

    /// <summary>
    /// 프로그램 추가/제거의 항목. 설치 프로그램이 쓴 항목이면 버전만 바꾼다.
    /// </summary>
    public static void WriteUninstallEntry(string version)
    {
        using var key = Registry.LocalMachine.CreateSubKey(ServiceInfo.UninstallKey);
        key.SetValue("DisplayVersion", version);
        if (ServiceInfo.InstalledBySetup) return;
        key.SetValue("DisplayName", "TELBENEX PC Helper");
        key.SetValue("Publisher", "TELBENEX");
        key.SetValue("DisplayIcon", ServiceInfo.InstalledExe);
        key.SetValue("InstallLocation", ServiceInfo.InstallDir);
        key.SetValue("UninstallString", $"\"{ServiceInfo.InstalledExe}\" --uninstall");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// 실행 중인 폴더의 파일을 설치 폴더로 옮겨 놓는다. 옛 버전이 아직 돌고 있어도 되도록 업데이트처럼
    /// 바꾸고(.old는 서비스가 시작하며 지운다), 이미 설치 폴더에서 돌고 있으면 그대로 둔다.
    /// </summary>
    private static void CopyProgram(string source, string target)
    {
        source = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
        target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase)) return;
        AutoUpdater.ReplaceFiles(source, target);
    }

    /// <summary>
    /// 설치 폴더를 지운다. 거기서 도는 자신과 제거를 부른 프로세스(caller)가 있으면 PowerShell이 그 둘이
    /// 끝나기를 기다렸다가 지운다.
    /// </summary>
    private static void DeleteInstallDir(int caller)
    {
        if (!Directory.Exists(ServiceInfo.InstallDir)) return;
        if (!ServiceInfo.RunningFromInstallDir && caller == 0)
        {
            Directory.Delete(ServiceInfo.InstallDir, recursive: true);
            return;
        }
        var ids = caller == 0 ? $"{Environment.ProcessId}" : $"{Environment.ProcessId},{caller}";
        var start = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath(),
        };
        // Get-Process drops the ids that have already exited, so Wait-Process waits only for those still running.
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-Command",
                     $"Get-Process -Id {ids} -ErrorAction SilentlyContinue | Wait-Process; " +
                     $"Remove-Item -LiteralPath '{ServiceInfo.InstallDir.Replace("'", "''")}' -Recurse -Force" })
            start.ArgumentList.Add(argument);
        Process.Start(start)?.Dispose();
    }

    /// <summary>--remove-service 뒤에 붙은, 제거를 부른 --uninstall 프로세스의 id. 없으면 0.</summary>
    private static int CallerId()
    {
        var args = Environment.GetCommandLineArgs();
        var at = Array.IndexOf(args, "--remove-service");
        return at >= 0 && at + 1 < args.Length && int.TryParse(args[at + 1], out var id) ? id : 0;
    }

    /// <summary>
    /// 설치 폴더에서 도는 다른 사본(서비스가 띄운 고객 프로그램, 작업 표시줄 아이콘)을 끝낸다. 남아 있으면 고정
    /// PC가 계속 상담원을 받고 폴더도 지워지지 않는다. 제거를 부른 프로세스는 결과를 보여 주도록 남긴다.
    /// </summary>
    private static void EndOtherCopies(int caller)
    {
        // Copies that run as another user open only with the debug privilege that an elevated admin holds.
        try { Process.EnterDebugMode(); } catch (Win32Exception) { }
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ServiceInfo.ExeName)))
        {
            using (p)
            try
            {
                if (p.Id == Environment.ProcessId || p.Id == caller) continue;
                if (!string.Equals(p.MainModule?.FileName, ServiceInfo.InstalledExe, StringComparison.OrdinalIgnoreCase)) continue;
                p.Kill();
                p.WaitForExit(5000);
            }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
        }
    }

    /// <summary>이 사용자의 자동 실행 작업과 남은 다시 시작 연결. 두면 지워진 프로그램을 띄우려 한다.</summary>
    private static void ForgetUser()
    {
        AutoStart.Disable();
        RestartResume.Delete();
    }

    /// <summary>
    /// 서비스의 SendSAS(Ctrl+Alt+Del)는 정책 SoftwareSASGeneration이 서비스를 허용할 때(1, 3)만 통한다.
    /// 없거나 0이면 1로, 2(접근성 앱만)면 3으로 바꾼다.
    /// </summary>
    private static void AllowServiceSas()
    {
        using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
        var value = key.GetValue("SoftwareSASGeneration") as int? ?? 0;
        if (value is 0 or 2) key.SetValue("SoftwareSASGeneration", value | 1, RegistryValueKind.DWord);
    }

    private static string? RegisterService()
    {
        var manager = ServiceNative.OpenSCManagerW(null, null, ServiceNative.SC_MANAGER_CONNECT | ServiceNative.SC_MANAGER_CREATE_SERVICE);
        if (manager == 0) return "서비스 관리자를 열지 못했습니다 (" + Marshal.GetLastWin32Error() + ")";
        try
        {
            var binary = $"\"{ServiceInfo.InstalledExe}\" --service";
            var service = ServiceNative.OpenServiceW(manager, ServiceInfo.ServiceName, ServiceNative.SERVICE_ALL_ACCESS);
            if (service != 0)
            {
                if (!ServiceNative.ChangeServiceConfigW(service, ServiceNative.SERVICE_WIN32_OWN_PROCESS,
                        ServiceNative.SERVICE_AUTO_START, ServiceNative.SERVICE_ERROR_NORMAL, binary, null, 0, null, null, null,
                        "TELBENEX PC Helper"))
                {
                    ServiceNative.CloseServiceHandle(service);
                    return "서비스 설정을 바꾸지 못했습니다 (" + Marshal.GetLastWin32Error() + ")";
                }
            }
            else
            {
                service = ServiceNative.CreateServiceW(manager, ServiceInfo.ServiceName, "TELBENEX PC Helper",
                    ServiceNative.SERVICE_ALL_ACCESS, ServiceNative.SERVICE_WIN32_OWN_PROCESS, ServiceNative.SERVICE_AUTO_START,
                    ServiceNative.SERVICE_ERROR_NORMAL, binary, null, 0, null, null, null);
                if (service == 0) return "서비스를 등록하지 못했습니다 (" + Marshal.GetLastWin32Error() + ")";
            }
            try
            {
                var description = new ServiceNative.SERVICE_DESCRIPTION { lpDescription = "상담원이 이 PC를 도울 때 화면 보기와 제어를 맡습니다." };
                ServiceNative.ChangeServiceConfig2W(service, ServiceNative.SERVICE_CONFIG_DESCRIPTION, ref description);
                return SetRecovery(service);
            }
            finally { ServiceNative.CloseServiceHandle(service); }
        }
        finally { ServiceNative.CloseServiceHandle(manager); }
    }

    /// <summary>
    /// 실패하면 5초 뒤 다시 띄운다. 실패 코드로 멈춘 것(업데이트 설치 뒤)도 실패로 보게 한다.
    /// </summary>
    private static string? SetRecovery(IntPtr service)
    {
        var actions = new ServiceNative.SC_ACTION[]
        {
            new() { Type = ServiceNative.SC_ACTION_RESTART, Delay = 5000 },
            new() { Type = ServiceNative.SC_ACTION_RESTART, Delay = 5000 },
            new() { Type = ServiceNative.SC_ACTION_RESTART, Delay = 30000 },
        };
        var handle = GCHandle.Alloc(actions, GCHandleType.Pinned);
        try
        {
            var failure = new ServiceNative.SERVICE_FAILURE_ACTIONS
            {
                dwResetPeriod = 86400,
                cActions = (uint)actions.Length,
                lpsaActions = handle.AddrOfPinnedObject(),
            };
            var flag = new ServiceNative.SERVICE_FAILURE_ACTIONS_FLAG { fFailureActionsOnNonCrashFailures = 1 };
            return ServiceNative.ChangeServiceConfig2W(service, ServiceNative.SERVICE_CONFIG_FAILURE_ACTIONS, ref failure)
                && ServiceNative.ChangeServiceConfig2W(service, ServiceNative.SERVICE_CONFIG_FAILURE_ACTIONS_FLAG, ref flag)
                ? null
                : "서비스 복구 설정을 하지 못했습니다 (" + Marshal.GetLastWin32Error() + ")";
        }
        finally { handle.Free(); }
    }

    private static string? StartService() => WithService(ServiceNative.SERVICE_START, service =>
        ServiceNative.StartServiceW(service, 0, 0)
        || Marshal.GetLastWin32Error() == ServiceNative.ERROR_SERVICE_ALREADY_RUNNING
            ? null
            : "서비스를 시작하지 못했습니다 (" + Marshal.GetLastWin32Error() + ")");

    /// <summary>서비스가 있으면 멈추고 멈출 때까지 기다린다. 없으면 할 일이 없다.</summary>
    private static string? StopService() => WithService(ServiceNative.SERVICE_STOP | ServiceNative.SERVICE_QUERY_STATUS, service =>
    {
        if (!ServiceNative.ControlService(service, ServiceNative.SERVICE_CONTROL_STOP, out _)
            && Marshal.GetLastWin32Error() is not (ServiceNative.ERROR_SERVICE_NOT_ACTIVE or ServiceNative.ERROR_SERVICE_CANNOT_ACCEPT_CTRL))
            return "서비스를 멈추지 못했습니다 (" + Marshal.GetLastWin32Error() + ")";
        var until = DateTime.UtcNow + StopWait;
        while (ServiceNative.QueryServiceStatus(service, out var status) && status.dwCurrentState != ServiceNative.SERVICE_STOPPED)
        {
            if (DateTime.UtcNow > until) return "서비스가 멈추지 않습니다";
            Thread.Sleep(250);
        }
        return null;
    });

    private static string? DeleteService() => WithService(ServiceNative.DELETE, service =>
        ServiceNative.DeleteService(service) || Marshal.GetLastWin32Error() == ServiceNative.ERROR_SERVICE_MARKED_FOR_DELETE
            ? null
            : "서비스를 지우지 못했습니다 (" + Marshal.GetLastWin32Error() + ")");

    /// <summary>서비스를 열어 action을 한다. 서비스가 없으면 null(할 일 없음).</summary>
    private static string? WithService(uint access, Func<IntPtr, string?> action)
    {
        var manager = ServiceNative.OpenSCManagerW(null, null, ServiceNative.SC_MANAGER_CONNECT);
        if (manager == 0) return "서비스 관리자를 열지 못했습니다 (" + Marshal.GetLastWin32Error() + ")";
        try
        {
            var service = ServiceNative.OpenServiceW(manager, ServiceInfo.ServiceName, access);
            if (service == 0)
                return Marshal.GetLastWin32Error() == ServiceNative.ERROR_SERVICE_DOES_NOT_EXIST
                    ? null
                    : "서비스를 열지 못했습니다 (" + Marshal.GetLastWin32Error() + ")";
            try { return action(service); }
            finally { ServiceNative.CloseServiceHandle(service); }
        }
        finally { ServiceNative.CloseServiceHandle(manager); }
    }
}
