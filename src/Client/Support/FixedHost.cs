using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using ObvaRio.Client.Platform;
using ObvaRio.Shared;

namespace ObvaRio.Client.Support;

/// <summary>
/// 고정 PC. 등록하면 이 PC의 P-256 키(DPAPI로 감싸 %LocalAppData%\ObvaRio에 둔다)와 회사가 서명한 티켓으로
/// 중계 서버의 방(FixedDevice.RoomId)에서 상담원의 호출을 기다린다. 호출이 오면 그 연결로 세션을 돌리고, 세션마다
/// 새 대기 연결을 연다(최대 Protocol.MaxFixedSessions).
/// </summary>
internal sealed class FixedHost : IFixedHost, IDisposable
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);
    private static readonly byte[] KeyEntropy = "TELBENEX-PCH-v1/device-key"u8.ToArray();

    private readonly ISessionHost _sessionHost;
    private readonly string _folder;
    private readonly Func<byte[], byte[]?> _protect;
    private readonly Func<byte[], byte[]?> _unprotect;
    private readonly object _lock = new();
    private readonly List<SupportSession> _calls = [];
    private Device? _device;
    private CancellationTokenSource? _standby;
    private CancellationTokenSource? _waiting;
    private AutoStartMode? _mode;

    /// <param name="folder">등록을 둘 폴더. null이면 %LocalAppData%\ObvaRio.</param>
    /// <param name="protect">키를 감싼다. null이면 DPAPI(현재 사용자).</param>
    public FixedHost(ISessionHost sessionHost, string? folder = null, Func<byte[], byte[]?>? protect = null, Func<byte[], byte[]?>? unprotect = null)
    {
        _sessionHost = sessionHost;
        _folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvaRio");
        _protect = protect ?? (data => Dpapi(() => ProtectedData.Protect(data, KeyEntropy, DataProtectionScope.CurrentUser)));
        _unprotect = unprotect ?? (data => Dpapi(() => ProtectedData.Unprotect(data, KeyEntropy, DataProtectionScope.CurrentUser)));
        _device = Load();
    }

    /// <summary>상담원의 호출로 세션이 시작됐다.</summary>
    public event Action<SupportSession>? SessionStarted;

    public FixedRegistration? Registration => _device?.Registration;
    public bool IsConnected => _sessionHost.Sessions.Any(s => s.State is SessionState.Connected or SessionState.Reconnecting);
    public bool FixedOnline { get; private set; }
    public bool AutoStartEnabled => AutoStartMode != AutoStartMode.None;
    public AutoStartMode AutoStartMode => _mode ??= AutoStart.Mode;
    public bool RunningElevated => Elevation.IsElevated;

    public string? SetAutoStart(bool enabled)
    {
        var error = enabled
            ? AutoStart.Enable(AutoStartMode == AutoStartMode.Elevated ? AutoStartMode.Elevated : AutoStartMode.Normal)
            : AutoStart.Disable();
        _mode = null;
        return error;
    }

    public string? UpgradeAutoStart()
    {
        var error = AutoStart.Enable(AutoStartMode.Elevated);
        _mode = null;
        return error;
    }

    /// <summary>등록되어 있으면 대기를 시작한다.</summary>
    public void Start()
    {
        lock (_lock)
        {
            if (_device is null || _standby is not null) return;
            _standby = new CancellationTokenSource();
            _ = Task.Run(() => StandbyAsync(_standby.Token));
        }
    }

    public async Task<string?> RegisterAsync(string host, int port, string securityCode, string accessKey, string name,
        string category, CancellationToken ct)
    {
        if (_device is not null) throw new InvalidOperationException("이미 고정 등록되어 있습니다.");
        var key = AuthCrypto.NormalizeAccessKey(accessKey);
        using var deviceKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = deviceKey.ExportSubjectPublicKeyInfo();
        var target = new SessionTarget(host, port, RelayRendezvous.RoomId(securityCode, key[..AuthCrypto.AgentDigits]), key, securityCode);
        await using var session = new SupportSession(target, _sessionHost);
        await session.ConnectAsync(ct);
        var registered = await session.RegisterDeviceAsync(name, publicKey, ct);
        using (var certificate = X509CertificateLoader.LoadCertificate(session.CertificateDer!))
        using (var company = certificate.GetECDsaPublicKey())
        {
            if (company is null || !FixedDevice.VerifyTicket(company, registered.DeviceId, publicKey, registered.Ticket))
                throw new InvalidOperationException("상담원 회사의 서명을 확인하지 못해 등록하지 않았습니다.");
        }
        var sealedKey = _protect(deviceKey.ExportPkcs8PrivateKey())
            ?? throw new InvalidOperationException("이 PC의 키를 안전하게 저장하지 못해 등록하지 않았습니다.");
        var relay = _protect(Encoding.UTF8.GetBytes(host.Contains(':') ? $"[{host}]:{port}" : $"{host}:{port}"))!;
        var stored = new Stored(Convert.ToBase64String(registered.DeviceId), Convert.ToBase64String(registered.Ticket),
            Convert.ToBase64String(session.CertificateDer!), Convert.ToBase64String(relay), name, category);
        Directory.CreateDirectory(_folder);
        await File.WriteAllBytesAsync(KeyPath, sealedKey, ct);
        await File.WriteAllTextAsync(RegistrationPath, JsonSerializer.Serialize(stored), ct);
        await session.DisconnectAsync();

        _device = Load() ?? throw new InvalidOperationException("등록을 저장하지 못했습니다.");
        Start();
        var autoStart = AutoStart.Enable(AutoStartMode == AutoStartMode.Elevated ? AutoStartMode.Elevated : AutoStartMode.Normal);
        _mode = null;
        return autoStart is null ? null : "고정 등록은 되었지만 " + autoStart;
    }

    public string? Unregister()
    {
        var device = _device;
        if (device is null) return null;
        StopStandby();
        string? warning = null;
        // The relay is told on the thread pool, so a call from the window's thread cannot deadlock on it.
        try
        {
            if (!Task.Run(() => LeaveAsync(device)).Wait(TimeSpan.FromSeconds(10)))
                warning = "중계 서버에 등록 해제를 알리지 못했습니다.";
        }
        catch (AggregateException) { warning = "중계 서버에 등록 해제를 알리지 못했습니다."; }
        try
        {
            File.Delete(KeyPath);
            File.Delete(RegistrationPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { warning ??= "등록 파일을 지우지 못했습니다."; }
        _device = null;
        device.Key.Dispose();
        var autoStart = AutoStart.Disable();
        _mode = null;
        return autoStart is null ? warning : warning is null ? autoStart : warning + "\n" + autoStart;
    }

    public void Dispose()
    {
        StopStandby();
        _device?.Key.Dispose();
    }

    private void StopStandby()
    {
        lock (_lock)
        {
            _standby?.Cancel();
            _standby = null;
        }
        FixedOnline = false;
    }

    /// <summary>대기 연결을 열어 두고, 호출이 오면 세션을 돌리고, 끊기면 다시 연다.</summary>
    private async Task StandbyAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _device is { } device)
        {
            int active;
            lock (_calls) active = _calls.Count;
            if (active >= Protocol.MaxFixedSessions)
            {
                try { await Task.Delay(RetryDelay, ct); } catch (OperationCanceledException) { return; }
                continue;
            }
            var tcp = new TcpClient { NoDelay = true };
            using var waiting = _waiting = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                var net = await OpenAsync(tcp, device, RelayRendezvous.RoleDevice, active, waiting.Token);
                FixedOnline = true;
                // One byte comes when a counselor's call is paired with this connection.
                var paired = new byte[1];
                await net.ReadExactlyAsync(paired, waiting.Token);
                FixedOnline = false;
                // The call counts before the next standby opens, so that standby shows it.
                var session = new SupportSession(net, device.Credentials, _sessionHost);
                lock (_calls) _calls.Add(session);
                _ = Task.Run(() => RunCallAsync(tcp, session));
            }
            catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or RelayRefusedException)
            {
                FixedOnline = false;
                tcp.Dispose();
                if (ct.IsCancellationRequested) return;
                // A standby closed to show a new session count is opened again at once.
                if (!(e is OperationCanceledException && !ct.IsCancellationRequested))
                {
                    try { await Task.Delay(RetryDelay, ct); } catch (OperationCanceledException) { return; }
                }
            }
        }
    }

    private async Task RunCallAsync(TcpClient tcp, SupportSession session)
    {
        session.DeviceRemoved += _ => Task.Run(Unregister);
        try
        {
            SessionStarted?.Invoke(session);
            await session.ConnectAsync();
            await session.Completion;
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or AuthFailedException
            or InvalidOperationException or ProtocolException or System.Security.Authentication.AuthenticationException)
        {
        }
        finally
        {
            tcp.Dispose();
            lock (_calls) _calls.Remove(session);
            RefreshStandby();
        }
    }

    /// <summary>세션이 끝나면 대기 중인 연결을 닫아 줄어든 세션 수로 다시 열게 한다.</summary>
    private void RefreshStandby()
    {
        try { _waiting?.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>중계 서버에 대기(또는 등록 해제) 연결을 열어 대기 증명을 보낸다.</summary>
    private static async Task<Stream> OpenAsync(TcpClient tcp, Device device, byte role, int sessions, CancellationToken ct)
    {
        await tcp.ConnectAsync(device.Host, device.Port, ct);
        var net = tcp.GetStream();
        var room = FixedDevice.RoomId(device.Credentials.CertificateHash);
        await net.WriteAsync(RelayRendezvous.EncodeHeader(role, room), ct);
        var nonce = new byte[RelayRendezvous.RelayNonceSize];
        await net.ReadExactlyAsync(nonce, ct);
        var registration = device.Registration;
        await net.WriteAsync(FixedDevice.EncodeStandbyProof(device.Key, role, nonce, room, device.CertificateDer,
            device.Credentials.DeviceId, device.Credentials.PublicKey, device.Credentials.Ticket, sessions > 0,
            registration.Name, Environment.MachineName,
            new FixedDevice.StandbyExtra(sessions, Protocol.MaxFixedSessions, registration.Category)), ct);
        var status = new byte[1];
        await net.ReadExactlyAsync(status, ct);
        return status[0] == RelayRendezvous.StatusOk ? net : throw new RelayRefusedException(status[0]);
    }

    private static async Task LeaveAsync(Device device)
    {
        using var tcp = new TcpClient { NoDelay = true };
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await OpenAsync(tcp, device, RelayRendezvous.RoleDeviceLeaveAuth, 0, deadline.Token);
    }

    private string KeyPath => Path.Combine(_folder, "fixed_key.dat");
    private string RegistrationPath => Path.Combine(_folder, "fixed_registration.json");

    private sealed record Stored(string DeviceId, string Ticket, string Certificate, string Relay, string Name, string Category);

    private sealed record Device(FixedRegistration Registration, DeviceCredentials Credentials, ECDsa Key, byte[] CertificateDer,
        string Host, int Port);

    /// <summary>저장된 등록. 없거나 읽을 수 없으면(다른 사용자의 DPAPI 등) null.</summary>
    private Device? Load()
    {
        try
        {
            if (!File.Exists(RegistrationPath) || !File.Exists(KeyPath)) return null;
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(RegistrationPath));
            if (stored is null || _unprotect(File.ReadAllBytes(KeyPath)) is not { } pkcs8
                || _unprotect(Convert.FromBase64String(stored.Relay)) is not { } relay
                || !RelayAddress.TryParse(Encoding.UTF8.GetString(relay), out var host, out var port))
                return null;
            var key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(pkcs8, out _);
            var certificate = Convert.FromBase64String(stored.Certificate);
            var credentials = new DeviceCredentials(Convert.FromBase64String(stored.DeviceId), key.ExportSubjectPublicKeyInfo(),
                Convert.FromBase64String(stored.Ticket), key, SHA256.HashData(certificate));
            return new Device(new FixedRegistration(stored.Name, stored.Category), credentials, key, certificate, host, port);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or FormatException
            or CryptographicException)
        {
            return null;
        }
    }

    private static byte[]? Dpapi(Func<byte[]> action)
    {
        try { return action(); }
        catch (Exception e) when (e is CryptographicException or PlatformNotSupportedException) { return null; }
    }
}
