/*
 * Main picks a run mode from command-line flags: the service, the desktop helper, or an install,
 * remove or uninstall action that ends the process with an exit code. A normal launch first tries
 * to pass itself to the installed service. If that fails, it takes a per-session named mutex so
 * only one window runs, loads settings, starts the relay list and the auto-updater, and runs
 * MainForm. After the form closes, an update or elevation restart releases the mutex before
 * relaunching, either through the service or as a direct child process.
 */
using System.Diagnostics;
using ObvaRio.Common;
using ObvaRio.Shared;
using ObvaRio.Client.Platform;
using ObvaRio.Client.Service;
using ObvaRio.Client.UI;
namespace ObvaRio.Client;

internal static class Program
{
    /// <summary>중계 서버 목록</summary>
    internal static RelayDirectory Relays { get; private set; } = null!;

    /// <summary>이번 실행에서 서비스 설치(권한 상승)를 물었는지</summary>
    internal static bool ServicePrompted { get; private set; }

    [STAThread]
    private static void Main(string[] args)
    {
        // The service mode is checked first, so the crash log is tagged "service" and none of the
        // desktop setup below runs.
        if (args.Contains("--service"))
        {
            CrashLog.Install("service");
            Environment.Exit(PcHelperService.Run());
            return;
        }
        CrashLog.Install(args.Contains("--desktop-helper") ? "desktop-helper" : "client");
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);  // 4K에서 흐리지 않도록 명시
        if (args.Contains("--desktop-helper"))
        {
            // 서비스가 사용자 세션에 띄우는 헬퍼
            Environment.Exit(DesktopHelper.Run());
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The quiet flag only suppresses the failure message box for --install; the other modes
        // ignore it.
        bool silent = args.Contains("--quiet");

        if (args.Contains("--remove-service"))
        {
            // Exit code 0 means Uninstall returned no error text; any message gives 1.
            Environment.Exit(Installer.Uninstall(interactive: false) is null ? 0 : 1);
            return;
        }
        if (args.Contains("--install"))
        {
            string? result = Installer.Install();
            if (result is not null && !silent)
                MessageBox.Show("TELBENEX 서비스를 설치하지 못했습니다.\n" + result + "\n\n지금처럼 일반 권한으로 실행합니다.", "ObvaRio",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Environment.Exit(result is null ? 0 : 1);
            return;
        }
        if (args.Contains("--uninstall"))
        {
            if (MessageBox.Show("이 PC에서 TELBENEX PC Helper를 지울까요?\n(고정 등록 PC면 상담원이 더 이상 연결할 수 없습니다)", "ObvaRio 지우기",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                Environment.Exit(1223);  // ERROR_CANCELLED
                return;
            }
            // 설치 프로그램으로 설치했으면 서비스를 지우고 설치 프로그램의 제거를 실행한다.
            if (ServiceInfo.InstalledBySetup)
            {
                string? setupError = Installer.Uninstall(interactive: false);
                // Exit code 0 needs both the service removal and the setup program's uninstaller
                // to succeed.
                Environment.Exit(Installer.RunSetupUninstaller() && setupError is null ? 0 : 1);
                return;
            }
            string? error = Installer.Uninstall(interactive: true);
            MessageBox.Show(error is null ? "지웠습니다." : "지우지 못했습니다.\n" + error,
                "ObvaRio", MessageBoxButtons.OK, error is null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            Environment.Exit(error is null ? 0 : 1);
            return;
        }

        // The flag counts only when this process also runs from the install directory, so a copy
        // elsewhere given --from-service still tries the hand-off below.
        ServiceClient.LaunchedByService = args.Contains("--from-service") && ServiceInfo.RunningFromInstallDir;

        // 서비스를 통해 띄울 수 있으면 서비스에 맡기고 이 프로세스는 끝낸다.
        if (!ServiceClient.LaunchedByService && HandOffToService(args))
            return;

        // 중복 실행 방지: 이미 실행 중이면 새 창을 띄우지 않고 끝낸다.
        const string mutexName = "Local\\ObvaRio.Client";
        Mutex? single;
        bool ownsSingle;
        try
        {
            // With initiallyOwned true, ownsSingle is true only when this call created the mutex.
            // Any existing handle in this session, even a released one, makes it false.
            single = new Mutex(true, mutexName, out ownsSingle);
        }
        catch (UnauthorizedAccessException)
        {
            // 다른 권한으로 만든 뮤텍스를 열 수 없으면 이미 실행 중인 것으로 본다.
            single = null;
            ownsSingle = false;
        }
        // single is null only in the catch path above.
        if (!ownsSingle || single is null)
        {
            if (args.Contains("--after-restart") || args.Contains("--background"))
                return;  // 업데이트 재시작이나 백그라운드 자동 실행이면 조용히 끝낸다
            MessageBox.Show("TELBENEX PC Helper가 이미 실행 중입니다.\n작업 표시줄 오른쪽 아이콘을 확인해 주세요.", "ObvaRio",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The returned object is discarded. The call matters because it sets LastRelayAddress,
        // which the RelayHub lambda on the next line reads, so it must run first.
        ClientSettings.Load();
        Relays = RelayHub.Create("servers_client.dat", () => ClientSettings.LastRelayAddress, null);
        // This is not awaited. The relay list keeps running in the background for the life of the
        // process, with no cancellation.
        Relays.RunAsync(CancellationToken.None);
        MainForm? form = null;
        // Updates are installed through the service only when the service started this process.
        Func<string, string>? installViaService = ServiceClient.LaunchedByService ? ServiceClient.InstallUpdate : null;
        // The lambdas read form lazily. Until form is assigned below, they give null and false, so
        // no update is treated as installable before the window exists.
        using var updater = new AutoUpdater("client", () => form?.UpdateRelay, () => form?.CanInstallUpdate() ?? false,
            null, null, null, installViaService);
        string? startupMessage = updater.OnStartup();
        // A pending update is installed and the process restarts with the same arguments before
        // any window is shown.
        if (updater.InstallPendingNow())
        {
            Restart(single, args);
            return;
        }
        bool showOnce = AutoStart.TakeShowOnce();
        form = new MainForm(updater, startupMessage)
        {
            StartHidden = args.Contains("--background") && !showOnce,
            ElevatedRestarted = showOnce
        };
        Application.Run(form);
        if (form.RestartForUpdate)
        {
            // An update restart passes on only --background, and only when the form asks for a
            // hidden restart. Other original arguments are dropped.
            Restart(single, form.RestartHidden ? new[] { "--background" } : Array.Empty<string>());
            return;
        }
        if (form.RestartElevated)
        {
            RestartElevated(single);
            return;
        }
        single.Dispose();
    }

    /// <summary>서비스가 최신이면 서비스에 실행을 맡긴다. 없거나 오래됐으면 권한 상승으로 설치한 뒤 맡긴다.
    /// 맡겼으면 true(이 프로세스는 끝낸다).</summary>
    private static bool HandOffToService(string[] args)
    {
        // Only arguments listed in ServiceInfo.LaunchArgs are forwarded, joined with spaces.
        string forwarded = string.Join(' ', args.Where(a => ServiceInfo.LaunchArgs.Contains(a)));
        bool hidden = args.Contains("--background") || args.Contains("--after-restart");
        bool running = ServiceClient.IsRunning;
        Version? installed = ServiceClient.InstalledVersion();
        // The service is outdated when no version is installed or this build is newer after
        // normalizing. Equal versions count as current.
        bool outdated = installed is null
            || UpdateManifest.Normalize(AutoUpdater.CurrentVersion) > UpdateManifest.Normalize(installed);
        if (running && !outdated)
            return ServiceClient.Launch(forwarded, TimeSpan.FromSeconds(10));
        // Hidden, non-elevated launches never raise a UAC prompt. They hand off only if some
        // service is already running; otherwise this process runs on its own.
        if (hidden && !Elevation.IsElevated)
            return running && ServiceClient.Launch(forwarded, TimeSpan.FromSeconds(10));

        // This is set before the prompt, whatever its outcome.
        ServicePrompted = true;
        InstallResult result = Installer.InstallWithElevation();
        if (result == InstallResult.Installed)
            return ServiceClient.Launch(hidden ? forwarded : (forwarded + " --installed").Trim(), TimeSpan.FromSeconds(20));
        // If installing failed or was declined but an older service is running, it is still used.
        if (running)
            return ServiceClient.Launch(forwarded, TimeSpan.FromSeconds(10));
        if (result == InstallResult.Declined)
            MessageBox.Show("Windows 확인 창에서 [예]를 누르지 않아 일반 권한으로 실행합니다.\n상담원이 관리자 권한 창·Windows 확인 창(UAC)은 조작할 수 없습니다.",
                "ObvaRio", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // false tells Main to keep running this process itself.
        return false;
    }

    private static bool RelaunchViaService(string[] args)
    {
        if (!ServiceClient.LaunchedByService && !ServiceClient.IsRunning)
            return false;
        // The 60 s wait is longer than the hand-off waits.
        return ServiceClient.Launch(string.Join(' ', args.Where(a => ServiceInfo.LaunchArgs.Contains(a))), TimeSpan.FromSeconds(60));
    }

    private static void RestartElevated(Mutex single)
    {
        // Releasing and disposing closes this process's handle, so the relaunched process can
        // create the named mutex and see ownsSingle true.
        single.ReleaseMutex();
        single.Dispose();
        if (RelaunchViaService(Array.Empty<string>()))
            return;
        // The scheduled task is tried next. If that fails, the executable is started directly with
        // no arguments.
        if (!AutoStart.RunTaskNow())
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false });
    }

    private static void Restart(Mutex single, string[] args)
    {
        single.ReleaseMutex();
        single.Dispose();
        if (RelaunchViaService(args))
            return;
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, Arguments = string.Join(' ', args) });
    }
}
