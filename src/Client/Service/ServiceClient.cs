using System.Diagnostics;
using System.IO.Pipes;
using System.Text;

namespace ObvaRio.Client.Service;

/// <summary>
/// 서비스 파이프("ObvaRio.Service.v1")의 고객 쪽. 요청은 [명령 바이트][문자열], 답은
/// [성공 0/실패 1][int 값][문자열]이다 — PcHelperService.Handle의 짝.
/// </summary>
internal static class ServiceClient
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);

    /// <summary>이 프로세스를 서비스가 띄웠는지(설치 폴더에서 --from-service로 시작).</summary>
    public static bool LaunchedByService { get; set; }

    public static bool IsRunning
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            var manager = ServiceNative.OpenSCManagerW(null, null, ServiceNative.SC_MANAGER_CONNECT);
            if (manager == 0) return false;
            try
            {
                var service = ServiceNative.OpenServiceW(manager, ServiceInfo.ServiceName, ServiceNative.SERVICE_QUERY_STATUS);
                if (service == 0) return false;
                try
                {
                    return ServiceNative.QueryServiceStatus(service, out var status)
                        && status.dwCurrentState == ServiceNative.SERVICE_RUNNING;
                }
                finally { ServiceNative.CloseServiceHandle(service); }
            }
            finally { ServiceNative.CloseServiceHandle(manager); }
        }
    }

    /// <summary>설치 폴더에 있는 프로그램의 버전. 설치되지 않았으면 null.</summary>
    public static Version? InstalledVersion()
    {
        try
        {
            if (!File.Exists(ServiceInfo.InstalledExe)) return null;
            var info = FileVersionInfo.GetVersionInfo(ServiceInfo.InstalledExe);
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// 서비스가 이 사용자 세션에 프로그램을 띄운다. 띄웠으면 true. 막 설치했거나 업데이트 뒤 다시 시작하는 서비스를
    /// timeout까지 기다린다.
    /// </summary>
    public static bool Launch(string arguments, TimeSpan timeout)
        => Request(ServiceCommand.Launch, arguments, timeout, connectTimeout: timeout).Ok;

    /// <summary>받은 업데이트 파일을 서비스가 검증해 설치한다. 설치했으면 "", 아니면 그 이유.</summary>
    public static string InstallUpdate(string packagePath)
    {
        var (ok, _, message) = Request(ServiceCommand.InstallUpdate, packagePath, TimeSpan.FromMinutes(5));
        return ok ? "" : message.Length > 0 ? message : "서비스가 업데이트를 설치하지 못했습니다";
    }

    /// <summary>이 프로세스를 위한 화면 도우미의 pid. 얻지 못하면 null.</summary>
    public static int? AttachHelper()
    {
        var (ok, pid, _) = Request(ServiceCommand.AttachHelper, "", TimeSpan.FromSeconds(10));
        return ok && pid > 0 ? pid : null;
    }

    /// <summary>Ctrl+Alt+Del을 서비스에 부탁한다.</summary>
    public static bool SecureAttention() => Request(ServiceCommand.SecureAttention, "", TimeSpan.FromSeconds(5)).Ok;

    private static (bool Ok, int Value, string Message) Request(ServiceCommand command, string argument, TimeSpan timeout,
        TimeSpan? connectTimeout = null)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", ServiceInfo.PipeName, PipeDirection.InOut);
            pipe.Connect(connectTimeout ?? ConnectTimeout);
            // Pipe streams have no read timeout, so the deadline disposes the pipe instead, which
            // ends a blocked read with an exception.
            using var deadline = new CancellationTokenSource(timeout);
            using var registration = deadline.Token.Register(pipe.Dispose);
            using var writer = new BinaryWriter(pipe, Encoding.UTF8, leaveOpen: true);
            writer.Write((byte)command);
            ServiceInfo.WriteString(writer, argument);
            writer.Flush();
            using var reader = new BinaryReader(pipe, Encoding.UTF8, leaveOpen: true);
            var ok = reader.ReadByte() == 0;
            var value = reader.ReadInt32();
            var message = ServiceInfo.ReadString(reader, ServiceInfo.MaxArgumentBytes + 4096);
            return (ok, value, message);
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException or ObjectDisposedException
            or InvalidOperationException or InvalidDataException or DecoderFallbackException)
        {
            return (false, 0, "서비스에 연결하지 못했습니다");
        }
    }
}
