using ObvaRio.Client.Service;

namespace ObvaRio.Common;

/// <summary>
/// 처리되지 않은 예외를 역할별 기록 파일(crash_&lt;역할&gt;.log)에 남긴다. 고객 프로그램과 화면 도우미는
/// %LocalAppData%\ObvaRio, 서비스는 ServiceInfo.ServiceDataDir에 둔다.
/// </summary>
internal static class CrashLog
{
    private const long MaxBytes = 1_000_000;

    public static void Install(string role)
    {
        var dir = role == "service"
            ? ServiceInfo.ServiceDataDir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvaRio");
        var path = Path.Combine(dir, $"crash_{role}.log");
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Write(path, e.ExceptionObject.ToString());
        TaskScheduler.UnobservedTaskException += (_, e) => Write(path, e.Exception.ToString());
    }

    private static void Write(string path, string? text)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // One older file is kept, as the service log does.
            if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                File.Move(path, path + ".old", overwrite: true);
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {AutoUpdater.CurrentVersion}{Environment.NewLine}{text}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
