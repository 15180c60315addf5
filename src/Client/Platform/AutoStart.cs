using System.ComponentModel;
using System.Diagnostics;
using System.Security;
using System.Security.Principal;
using System.Text;

namespace ObvaRio.Client.Platform;

internal enum AutoStartMode
{
    None,
    Normal,
    Elevated,
}

/// <summary>
/// Windows에 로그인하면 --background로 띄우는 예약 작업(사용자마다 하나). 관리자 권한으로 띄우는 작업은
/// 등록·삭제에 관리자 권한이 필요해 Windows 확인 창을 거친다.
/// </summary>
internal static class AutoStart
{
    private const int ErrorCancelled = 1223;

    private static string TaskName => $"ObvaRio ({Environment.UserName})";

    private static string ShowOncePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvaRio", "show_once");

    public static bool TaskRegistered => Mode != AutoStartMode.None;

    /// <summary>등록된 작업의 권한. 없으면 None.</summary>
    public static AutoStartMode Mode
    {
        get
        {
            var (code, output) = Schtasks($"/Query /TN \"{TaskName}\" /XML");
            if (code != 0) return AutoStartMode.None;
            return output.Contains("<RunLevel>HighestAvailable</RunLevel>", StringComparison.Ordinal)
                ? AutoStartMode.Elevated
                : AutoStartMode.Normal;
        }
    }

    /// <summary>작업을 등록하거나 바꾼다. 성공이면 null, 아니면 이유.</summary>
    public static string? Enable(AutoStartMode mode)
    {
        if (mode == AutoStartMode.None) return Disable();
        if (!OperatingSystem.IsWindows()) return "이 운영 체제에서는 자동 실행을 등록할 수 없습니다.";
        var user = SecurityElement.Escape(WindowsIdentity.GetCurrent().Name);
        var xml = $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <Triggers><LogonTrigger><UserId>{user}</UserId></LogonTrigger></Triggers>
              <Principals><Principal id="Author"><UserId>{user}</UserId><LogonType>InteractiveToken</LogonType><RunLevel>{(mode == AutoStartMode.Elevated ? "HighestAvailable" : "LeastPrivilege")}</RunLevel></Principal></Principals>
              <Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><ExecutionTimeLimit>PT0S</ExecutionTimeLimit></Settings>
              <Actions Context="Author"><Exec><Command>{SecurityElement.Escape(Environment.ProcessPath)}</Command><Arguments>--background</Arguments></Exec></Actions>
            </Task>
            """;
        var file = Path.Combine(Path.GetTempPath(), $"obvario_task_{Guid.NewGuid():N}.xml");
        try
        {
            File.WriteAllText(file, xml, Encoding.Unicode);
            var arguments = $"/Create /TN \"{TaskName}\" /XML \"{file}\" /F";
            return mode == AutoStartMode.Elevated && !Elevation.IsElevated
                ? SchtasksElevated(arguments)
                : Schtasks(arguments).Code == 0 ? null : "자동 실행을 등록하지 못했습니다.";
        }
        catch (IOException e) { return "자동 실행을 등록하지 못했습니다. (" + e.Message + ")"; }
        finally { try { File.Delete(file); } catch (IOException) { } }
    }

    /// <summary>작업을 지운다. 관리자 권한 작업이면 확인 창을 거친다. 없으면 할 일이 없다.</summary>
    public static string? Disable()
    {
        var mode = Mode;
        if (mode == AutoStartMode.None) return null;
        var arguments = $"/Delete /TN \"{TaskName}\" /F";
        if (Schtasks(arguments).Code == 0) return null;
        return mode == AutoStartMode.Elevated && !Elevation.IsElevated
            ? SchtasksElevated(arguments)
            : "자동 실행을 지우지 못했습니다.";
    }

    /// <summary>작업을 지금 실행한다(관리자 권한으로 다시 띄울 때). 새 프로세스는 창을 한 번 보여 준다.</summary>
    public static bool RunTaskNow()
    {
        if (!TaskRegistered) return false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ShowOncePath)!);
            File.WriteAllText(ShowOncePath, "");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        if (Schtasks($"/Run /TN \"{TaskName}\"").Code == 0) return true;
        TakeShowOnce();
        return false;
    }

    /// <summary>RunTaskNow가 남긴 표시를 한 번만 가져간다.</summary>
    public static bool TakeShowOnce()
    {
        try
        {
            if (!File.Exists(ShowOncePath)) return false;
            File.Delete(ShowOncePath);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    private static (int Code, string Output) Schtasks(string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("schtasks.exe", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
        catch (Win32Exception) { return (-1, ""); }
    }

    private static string? SchtasksElevated(string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("schtasks.exe", arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            })!;
            process.WaitForExit();
            return process.ExitCode == 0 ? null : "관리자 권한 자동 실행을 바꾸지 못했습니다.";
        }
        catch (Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
        {
            return "Windows 확인 창에서 [예]를 누르지 않아 관리자 권한 자동 실행을 바꾸지 못했습니다.";
        }
        catch (Win32Exception e) { return e.Message; }
    }
}
