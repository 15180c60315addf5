// Stand-in for the counselor's admin program (another program, not in this repo): the server side
// of the connection, directly on 127.0.0.1 or as host in a relay room.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ObvaRio.Shared;

namespace ObvaRio.Admin;

/// <summary>
/// 관리자 프로그램 대역. 데이터 폴더의 자체 서명 P-256 인증서(admin.pfx)와 새 접속 키로 고객 프로그램을
/// 받는다: 인증(Hello → Challenge → Auth → AuthResult + ResumeGrant)과 재연결의 서버 쪽.
/// </summary>
public sealed partial class AdminServer : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly List<AdminSession> _sessions = [];
    private readonly System.Threading.Channels.Channel<AdminSession> _started = System.Threading.Channels.Channel.CreateUnbounded<AdminSession>();
    private TcpListener? _listener;

    public AdminServer(string dataDir, int agentNumber = 1, int maxVersion = Protocol.Version)
    {
        Directory.CreateDirectory(dataDir);
        DataDir = dataDir;
        var pfx = Path.Combine(dataDir, "admin.pfx");
        if (!File.Exists(pfx))
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            using var created = new CertificateRequest("CN=" + AuthCrypto.TlsTargetHost, key, HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            File.WriteAllBytes(pfx, created.Export(X509ContentType.Pkcs12));
        }
        Certificate = X509CertificateLoader.LoadPkcs12(File.ReadAllBytes(pfx), null);
        CertificateHash = AuthCrypto.CertificateHash(Certificate);
        AgentNumber = agentNumber;
        AccessKey = AuthCrypto.NewAccessKey(agentNumber);
        MaxVersion = maxVersion;
    }

    public string DataDir { get; }
    public X509Certificate2 Certificate { get; }
    public byte[] CertificateHash { get; }
    public string SecurityCode => AuthCrypto.SecurityCode(CertificateHash);
    public int AgentNumber { get; }
    public string AccessKey { get; }
    /// <summary>이보다 높은 버전의 Hello에는 VersionMismatch로 답한다.</summary>
    public int MaxVersion { get; }
    /// <summary>중계 서버에서 기다리는 방: 보안 코드 + 접속 키의 상담원 두 자리.</summary>
    public string Room => RelayRendezvous.RoomId(SecurityCode, AccessKey[..AuthCrypto.AgentDigits]);
    public int Port { get; private set; }

    public IReadOnlyList<AdminSession> Sessions { get { lock (_sessions) return _sessions.ToArray(); } }

    public event Action<string>? Log;

    /// <summary>인증을 마친 다음 세션(재연결은 아니다).</summary>
    public async Task<AdminSession> NextSessionAsync(TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        return await _started.Reader.ReadAsync(cts.Token);
    }

    /// <summary>127.0.0.1에서 바로 연결을 받는다. 0이면 빈 포트.</summary>
    public int ListenDirect(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                TcpClient tcp;
                try { tcp = await _listener.AcceptTcpClientAsync(_cts.Token); }
                catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
                _ = Task.Run(() => AcceptAsync(tcp.GetStream()));
            }
        });
        return Port;
    }

    /// <summary>
    /// 중계 서버의 방에서 호스트로 기다린다(RoleHostAuth, 인증서로 방을 증명). 손님이 붙으면 그 연결을 받고 다시
    /// 기다린다. 중계 서버가 받아들이면 true.
    /// </summary>
    public async Task<bool> HostInRelayAsync(string host, int port)
    {
        (_relayHost, _relayPort) = (host, port);
        var first = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                var tcp = new TcpClient { NoDelay = true };
                try
                {
                    await tcp.ConnectAsync(host, port, _cts.Token);
                    var net = tcp.GetStream();
                    await net.WriteAsync(RelayRendezvous.EncodeHeader(RelayRendezvous.RoleHostAuth, Room), _cts.Token);
                    var nonce = new byte[RelayRendezvous.RelayNonceSize];
                    await net.ReadExactlyAsync(nonce, _cts.Token);
                    using (var key = Certificate.GetECDsaPrivateKey()!)
                        await net.WriteAsync(RelayRendezvous.EncodeHostProof(key, Certificate.RawData, nonce, Room), _cts.Token);
                    var status = new byte[1];
                    await net.ReadExactlyAsync(status, _cts.Token);
                    first.TrySetResult(status[0] == RelayRendezvous.StatusOk);
                    if (status[0] != RelayRendezvous.StatusOk)
                    {
                        Log?.Invoke("중계 서버가 방을 거절: " + RelayRendezvous.DescribeStatus(status[0]));
                        tcp.Dispose();
                        return;
                    }
                    // One byte comes when a guest is paired; from then on the bytes are the guest's.
                    await net.ReadExactlyAsync(status, _cts.Token);
                    _ = Task.Run(() => AcceptAsync(net));
                }
                catch (Exception e) when (e is IOException or SocketException or OperationCanceledException)
                {
                    tcp.Dispose();
                    first.TrySetResult(false);
                    if (_cts.IsCancellationRequested) return;
                    await Task.Delay(500);
                }
            }
        });
        return await first.Task;
    }

    private async Task AcceptAsync(Stream stream)
    {
        var ssl = new SslStream(stream, leaveInnerStreamOpen: false);
        try
        {
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = Certificate,
                EnabledSslProtocols = AuthCrypto.TlsProtocols,
            }, _cts.Token);
            var channel = new MessageChannel(ssl);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            deadline.CancelAfter(Protocol.HandshakeTimeout);
            var session = await HandshakeAsync(channel, deadline.Token);
            if (session is null)
            {
                channel.Dispose();
                return;
            }
            await session.RunAsync(channel, _cts.Token);
        }
        catch (Exception e) when (e is IOException or AuthenticationException or OperationCanceledException
            or ProtocolException or ObjectDisposedException)
        {
            ssl.Dispose();
        }
    }

    /// <summary>인증의 서버 쪽. 받아들인 세션(새 것 또는 이어 붙인 것), 거절했으면 null.</summary>
    private async Task<AdminSession?> HandshakeAsync(MessageChannel channel, CancellationToken ct)
    {
        var (type, payload) = await channel.ReceiveAsync(ct);
        if (type != MessageType.Hello) return null;
        var hello = HelloMessage.Decode(payload);
        if (hello.Version > MaxVersion || hello.Version < Protocol.MinVersion)
        {
            await channel.SendAsync(MessageType.AuthResult, AuthResultMessage.Fail(AuthStatus.VersionMismatch).Encode(), ct);
            Log?.Invoke($"버전 {hello.Version}은 받지 않습니다 (최대 {MaxVersion})");
            return null;
        }
        var serverNonce = AuthCrypto.NewNonce();
        await channel.SendAsync(MessageType.Challenge, new ChallengeMessage(serverNonce).Encode(), ct);
        (type, payload) = await channel.ReceiveAsync(ct);
        if (hello.IsDevice)
            return type == MessageType.DeviceAuth ? await DeviceAuthAsync(channel, hello, DeviceAuthMessage.Decode(payload), serverNonce, ct) : null;
        if (type != MessageType.Auth) return null;
        var proof = AuthMessage.Decode(payload).Proof;

        if (hello.IsResume)
        {
            AdminSession? session;
            lock (_sessions)
                session = _sessions.FirstOrDefault(s => s.Resumable && AuthCrypto.ProofEquals(s.ResumeId, hello.ResumeId));
            if (session is null || !AuthCrypto.ProofEquals(proof,
                    AuthCrypto.ResumeClientProof(session.Secret, hello.ClientNonce, serverNonce, CertificateHash)))
            {
                await channel.SendAsync(MessageType.AuthResult, AuthResultMessage.Fail(AuthStatus.ResumeExpired).Encode(), ct);
                return null;
            }
            await channel.SendAsync(MessageType.AuthResult, new AuthResultMessage(AuthStatus.Ok,
                AuthCrypto.ResumeServerProof(session.Secret, hello.ClientNonce, serverNonce, CertificateHash)).Encode(), ct);
            Log?.Invoke($"{session.Name} 다시 연결됨");
            return session;
        }

        if (!AuthCrypto.ProofEquals(proof, AuthCrypto.ClientProof(AccessKey, hello.ClientNonce, serverNonce, CertificateHash)))
        {
            await channel.SendAsync(MessageType.AuthResult, AuthResultMessage.Fail(AuthStatus.WrongKey).Encode(), ct);
            Log?.Invoke($"{hello.MachineName}: 인증 실패");
            return null;
        }
        var secret = AuthCrypto.NewResumeSecret();
        var serverProof = AuthCrypto.ServerProof(AccessKey, hello.ClientNonce, serverNonce, CertificateHash);
        await channel.SendAsync(MessageType.AuthResult, new AuthResultMessage(AuthStatus.Ok, serverProof).Encode(), ct);
        await channel.SendAsync(MessageType.ResumeGrant, new ResumeGrantMessage(secret).Encode(), ct);
        return Started(new AdminSession(this, hello, secret));
    }

    private AdminSession Started(AdminSession created)
    {
        lock (_sessions) _sessions.Add(created);
        Log?.Invoke($"{created.Name} 연결됨 (버전 {created.Version}{(created.Hello.IsDevice ? ", 고정 PC" : "")})");
        _started.Writer.TryWrite(created);
        return created;
    }

    internal void Write(string line) => Log?.Invoke(line);

    public void Dispose()
    {
        _cts.Cancel();
        _listener?.Stop();
        foreach (var session in Sessions) session.Drop();
    }
}
