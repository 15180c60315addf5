using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace ObvaRio.Client.Service;

/// <summary>서비스와 고객 프로그램이 함께 아는 이름·경로·파이프 규칙.</summary>
internal static class ServiceInfo
{
    public const string ServiceName = "ObvaRio";
    public const string PipeName = "ObvaRio.Service.v1";
    public const string ExeName = "ObvaRio.exe";
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ObvaRio";

    /// <summary>서비스를 거쳐 다시 띄울 때 넘겨도 되는 인자.</summary>
    public static readonly string[] LaunchArgs = ["--background", "--after-restart", "--installed"];

    /// <summary>Launch 인자의 상한. 업데이트 경로처럼 긴 문자열은 그 위에 4096바이트를 더 받는다.</summary>
    public const int MaxArgumentBytes = 1024;

    public static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ObvaRio");

    public static string InstalledExe => Path.Combine(InstallDir, ExeName);

    /// <summary>서비스(LocalSystem)의 기록·업데이트 폴더. SYSTEM과 관리자만 쓸 수 있다.</summary>
    public static string ServiceDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObvaRio");

    public static bool RunningFromInstallDir => string.Equals(
        Path.GetFullPath(Environment.ProcessPath ?? ""), InstalledExe, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 설치 프로그램이 설치했다: 제거 항목은 있는데 그 제거 명령이 이 프로그램의 --uninstall이 아니다.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool InstalledBySetup => SetupUninstallCommand() is not null;

    [SupportedOSPlatform("windows")]
    internal static string? SetupUninstallCommand()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(UninstallKey);
            var command = key?.GetValue("UninstallString") as string;
            return string.IsNullOrWhiteSpace(command)
                || command.Contains(InstalledExe, StringComparison.OrdinalIgnoreCase) ? null : command;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>SYSTEM과 관리자만 파이프를 가지고, 대화형 사용자는 연결해 읽고 쓸 수만 있다.</summary>
    [SupportedOSPlatform("windows")]
    public static PipeSecurity PipeAcl()
    {
        var acl = new PipeSecurity();
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        acl.SetOwner(system);
        acl.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
        return acl;
    }

    /// <summary>4바이트 길이 + UTF-8. 길이가 음수거나 maxBytes를 넘으면 읽지 않는다.</summary>
    public static string ReadString(BinaryReader reader, int maxBytes)
    {
        var length = reader.ReadInt32();
        if (length < 0 || length > maxBytes)
            throw new InvalidDataException("문자열 길이가 잘못되었습니다");
        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length)
            throw new EndOfStreamException();
        return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
    }

    public static void WriteString(BinaryWriter writer, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    /// <summary>
    /// 상속을 끊고 SYSTEM과 관리자에게만 권한을 준 폴더를 만든다(있으면 권한을 다시 건다). 사용자가
    /// 미리 만들어 둔 폴더나 링크로 서비스의 쓰기를 돌리지 못하게 한다.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void EnsurePrivateDir(string path)
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        security.SetOwner(administrators);
        foreach (var sid in new[] { new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), administrators })
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                AccessControlType.Allow));
        var dir = new DirectoryInfo(path);
        if (dir.Exists)
        {
            if ((dir.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("폴더가 링크입니다");
            dir.SetAccessControl(security);
        }
        else
        {
            dir.Create(security);
        }
    }
}

/// <summary>파이프 요청의 첫 바이트.</summary>
internal enum ServiceCommand : byte
{
    Launch = 1,
    AttachHelper = 2,
    SecureAttention = 3,
    InstallUpdate = 4,
}
