using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using ObvaRio.Client.Network;
using ObvaRio.Shared;

namespace ObvaRio.Client.Support;

internal enum SessionState
{
    Connecting,
    Connected,
    Reconnecting,
    Ended,
}

/// <summary>
/// 상담원 한 명과의 연결. 바로 또는 중계 서버를 거쳐 TLS로 잇고, 인증서를 보안 코드나 고객의 확인으로 믿은
/// 뒤 접속 키로 서로를 증명한다(Hello → Challenge → Auth → AuthResult). 연결이 잠깐 끊기면 받아 둔 재연결
/// 비밀로 ResumeGrace 안에 다시 잇는다.
/// </summary>
internal sealed partial class SupportSession : IAsyncDisposable
{
    private static readonly TimeSpan ResumeRetryDelay = TimeSpan.FromSeconds(1);

    private readonly SessionTarget _target;
    private readonly ISessionHost _host;
    private readonly AdminTrustStore _trust;
    private readonly CancellationTokenSource _cts = new();
    private MessageChannel? _channel;
    private byte[]? _certificateHash;
    private byte[]? _resumeSecret;
    private Task _loop = Task.CompletedTask;
    private volatile bool _closing;
    private int _disposed;
    private readonly DateTime? _restartUntil;
    private readonly DeviceCredentials? _device;
    private Stream? _paired;
    private byte[]? _certificateDer;

    /// <summary>중계 서버가 상담원의 호출과 이어 준 고정 PC의 대기 연결 위에서 돈다. 접속 키 대신 DeviceAuth로 증명한다.</summary>
    public SupportSession(Stream paired, DeviceCredentials device, ISessionHost host)
        : this(new SessionTarget("", 0, null, ""), host)
    {
        _paired = paired;
        _device = device;
    }

    public SupportSession(SessionTarget target, ISessionHost host, AdminTrustStore? trust = null)
    {
        _target = target;
        _host = host;
        _trust = trust ?? new AdminTrustStore();
        AgentNumber = AgentFrom(target);
    }

    /// <summary>
    /// Windows를 다시 시작하기 전에 남긴 상태로 같은 세션에 다시 붙는다(--after-restart). 접속 키 없이 재연결
    /// 비밀로 잇고, 그 상태가 끝나는 때까지 되풀이한다.
    /// </summary>
    public SupportSession(RestartResume.State state, ISessionHost host, AdminTrustStore? trust = null)
        : this(new SessionTarget(state.Host, state.Port, state.RoomId.Length > 0 ? state.RoomId : null, ""), host, trust)
    {
        _resumeSecret = state.Secret;
        _certificateHash = state.CertificateHash;
        Version = state.Version;
        _controlAllowed = state.ControlAllowed;
        _restartUntil = state.ExpiresUtc;
    }

    public SessionState State { get; private set; } = SessionState.Connecting;

    /// <summary>끝난 까닭(고객에게 보일 글).</summary>
    public string? EndReason { get; private set; }

    /// <summary>맞춘 프로토콜 버전.</summary>
    public int Version { get; private set; } = Protocol.Version;

    /// <summary>관리자 인증서(DER). 고정 등록에서 회사 키와 대기 증명에 쓴다.</summary>
    public byte[]? CertificateDer => _certificateDer;

    /// <summary>고정 PC의 세션인지.</summary>
    public bool IsDevice => _device is not null;

    public event Action<SupportSession>? StateChanged;

    /// <summary>메시지 루프. 세션이 끝나면 끝난다.</summary>
    public Task Completion => _loop;

    /// <summary>
    /// 연결하고 인증한다. 관리자가 버전이 다르다고 하면 한 단계씩 낮춰 MinVersion까지 다시 한다. 실패하면
    /// AuthFailedException(관리자가 거절), InvalidOperationException(중계·신뢰 거절, 글이 있다) 등을 던진다.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct = default)
    {
        if (_restartUntil is { } until)
        {
            _channel = await ResumeAsync(until, ct);
        }
        else
        {
            for (var version = Protocol.Version; ; version = Protocol.PreviousVersion(version))
            {
                try
                {
                    _channel = await OpenAsync(version, resume: false, ct);
                    Version = version;
                    break;
                }
                catch (AuthFailedException e) when (e.Status == AuthStatus.VersionMismatch && version > Protocol.MinVersion) { }
            }
        }
        SetState(SessionState.Connected);
        _loop = Task.Run(RunAsync);
        await OnConnectedAsync();
    }

    /// <summary>고객이 연결을 끊는다. 관리자에게 Bye를 보낸다.</summary>
    public async Task DisconnectAsync()
    {
        _closing = true;
        try
        {
            if (_channel is { } channel) await channel.SendAsync(MessageType.Bye).WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or TimeoutException or ProtocolException) { }
        _cts.Cancel();
        _channel?.Dispose();
        await _loop;
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        if (State is SessionState.Connected or SessionState.Reconnecting) await DisconnectAsync();
        _cts.Dispose();
    }

    /// <summary>관리자에게 한 메시지를 보낸다. 끊긴 동안이면 버린다.</summary>
    internal async Task SendAsync(MessageType type, byte[]? payload = null)
    {
        if (_channel is not { } channel || State != SessionState.Connected) return;
        try { await channel.SendAsync(type, payload, _cts.Token); }
        catch (Exception e) when (e is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // The receive loop sees the same loss and resumes.
        }
    }

    private void SetState(SessionState state)
    {
        State = state;
        UpdateBanner();
        StateChanged?.Invoke(this);
    }

    private async Task<MessageChannel> OpenAsync(int version, bool resume, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        deadline.CancelAfter(Protocol.HandshakeTimeout);
        var token = deadline.Token;
        var tcp = new TcpClient { NoDelay = true };
        SslStream? ssl = null;
        try
        {
            Stream net;
            // A fixed PC's call arrives already paired by the relay; everything else dials.
            if (Interlocked.Exchange(ref _paired, null) is { } paired)
            {
                net = paired;
            }
            else
            {
                await tcp.ConnectAsync(_target.Host, _target.Port, token);
                net = tcp.GetStream();
            }
            if (_target.Room is { } room && _device is null)
            {
                await net.WriteAsync(RelayRendezvous.EncodeHeader(RelayRendezvous.RoleGuest, room), token);
                var status = new byte[1];
                await net.ReadExactlyAsync(status, token);
                if (status[0] != RelayRendezvous.StatusOk)
                    throw new RelayRefusedException(status[0]);
            }

            // The certificate is judged by its hash below, not by a chain.
            ssl = new SslStream(net, leaveInnerStreamOpen: false);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = AuthCrypto.TlsTargetHost,
                EnabledSslProtocols = AuthCrypto.TlsProtocols,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate is not null,
            }, token);
            var hash = AuthCrypto.CertificateHash(ssl.RemoteCertificate!);
            _certificateDer = ssl.RemoteCertificate!.GetRawCertData();
            if (_device is { } device)
            {
                if (!AuthCrypto.ProofEquals(hash, device.CertificateHash))
                    throw new InvalidOperationException("등록한 회사의 관리자가 아니어서 연결하지 않습니다.");
            }
            else if (resume)
            {
                if (!AuthCrypto.ProofEquals(hash, _certificateHash!))
                    throw new InvalidOperationException("관리자 인증서가 바뀌어 다시 연결하지 않습니다.");
            }
            else
            {
                await TrustAsync(hash);
            }

            var channel = new MessageChannel(ssl);
            await HandshakeAsync(channel, version, resume, hash, token);
            _certificateHash = hash;
            return channel;
        }
        catch
        {
            ssl?.Dispose();
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>
    /// 중계를 거치면 인증서가 설정의 보안 코드와 맞아야 한다. 바로 연결하면 회사 보안 코드, 전에 믿은 해시,
    /// 고객의 확인 순으로 본다.
    /// </summary>
    private async Task TrustAsync(byte[] hash)
    {
        if (_target.ViaRelay)
        {
            if (!AuthCrypto.SecurityCodeMatches(_target.SecurityCode, hash))
                throw new InvalidOperationException("관리자 보안 코드가 설정의 보안 코드와 다릅니다. 연결하지 않습니다. 상담원에게 보안 코드를 다시 확인해 주세요.");
            return;
        }
        var trusted = _trust.Get(_target.Address);
        switch (CompanyCodeLookup.DecideDirect(_target.PinnedCompanyCode, trusted, hash))
        {
            case DirectAdminDecision.Accept:
                return;
            case DirectAdminDecision.Refuse:
                throw new InvalidOperationException(CompanyCodeLookup.ChangedMessage);
            default:
                if (!await _host.ConfirmAdminAsync(hash, changed: trusted is not null))
                    throw new InvalidOperationException("보안 코드를 확인하지 않아 연결하지 않았습니다.");
                _trust.Set(_target.Address, hash);
                return;
        }
    }

    private async Task HandshakeAsync(MessageChannel channel, int version, bool resume, byte[] hash, CancellationToken token)
    {
        var clientNonce = AuthCrypto.NewNonce();
        var hello = new HelloMessage(version, clientNonce, Environment.MachineName, Environment.UserName,
            resume ? AuthCrypto.ResumeId(_resumeSecret!) : []) { DeviceId = _device?.DeviceId ?? [] };
        await channel.SendAsync(MessageType.Hello, hello.Encode(), token);

        var (type, payload) = await channel.ReceiveAsync(token);
        // The admin may refuse right after Hello, for a version it does not speak or when busy.
        if (type == MessageType.AuthResult)
            throw new AuthFailedException(Refusal(AuthResultMessage.Decode(payload).Status));
        var serverNonce = ChallengeMessage.Decode(Expect(type, MessageType.Challenge, payload)).ServerNonce;
        if (_device is { } device)
        {
            // A fixed PC proves itself with its key and the company's ticket; the admin is already
            // proved by the certificate registered with it.
            await channel.SendAsync(MessageType.DeviceAuth, new DeviceAuthMessage(device.PublicKey, device.Ticket,
                FixedDevice.SignDeviceAuth(device.Key, clientNonce, serverNonce, hash)).Encode(), token);
            (type, payload) = await channel.ReceiveAsync(token);
            var status = AuthResultMessage.Decode(Expect(type, MessageType.AuthResult, payload)).Status;
            if (status != AuthStatus.Ok) throw new AuthFailedException(status);
            return;
        }
        var proof = resume
            ? AuthCrypto.ResumeClientProof(_resumeSecret!, clientNonce, serverNonce, hash)
            : AuthCrypto.ClientProof(_target.AccessKey, clientNonce, serverNonce, hash);
        await channel.SendAsync(MessageType.Auth, new AuthMessage(proof).Encode(), token);

        (type, payload) = await channel.ReceiveAsync(token);
        var result = AuthResultMessage.Decode(Expect(type, MessageType.AuthResult, payload));
        if (result.Status != AuthStatus.Ok) throw new AuthFailedException(result.Status);
        var expected = resume
            ? AuthCrypto.ResumeServerProof(_resumeSecret!, clientNonce, serverNonce, hash)
            : AuthCrypto.ServerProof(_target.AccessKey, clientNonce, serverNonce, hash);
        if (!AuthCrypto.ProofEquals(expected, result.ServerProof))
            throw new InvalidOperationException("관리자를 확인하지 못했습니다. 연결을 끊습니다.");
    }

    /// <summary>Ok를 내세운 이른 거절은 있을 수 없으니 형식 오류로 본다.</summary>
    private static AuthStatus Refusal(AuthStatus status) =>
        status == AuthStatus.Ok ? throw new ProtocolException("인증 순서가 맞지 않습니다") : status;

    private static byte[] Expect(MessageType type, MessageType expected, byte[] payload) =>
        type == expected ? payload : throw new ProtocolException("인증 순서가 맞지 않습니다");

    /// <summary>메시지 루프. 끊기면 재연결 비밀로 다시 잇고, Bye나 고객의 끊기에서 끝난다.</summary>
    private async Task RunAsync()
    {
        try
        {
            while (true)
            {
                var reason = await PumpAsync(_channel!);
                if (reason is not null || _closing) { End(reason ?? "연결을 끊었습니다."); return; }
                // A fixed PC's session cannot be dialled again: its standby waits for the next call.
                if (_resumeSecret is null || _device is not null) { End("관리자와 연결이 끊겼습니다."); return; }
                SetState(SessionState.Reconnecting);
                try
                {
                    _channel = await ResumeAsync(DateTime.UtcNow + Protocol.ResumeGrace, _cts.Token);
                }
                catch (Exception) when (_closing) { End("연결을 끊었습니다."); return; }
                // A changed certificate, a broken proof or the admin's refusal ends it.
                catch (Exception e) when (e is AuthFailedException || (e is InvalidOperationException && !Retryable(e)))
                {
                    End(e.Message);
                    return;
                }
                catch (Exception e) when (Retryable(e)) { End("관리자와 연결이 끊겨 다시 잇지 못했습니다."); return; }
                SetState(SessionState.Connected);
                await OnConnectedAsync();
            }
        }
        catch (Exception e) when (e is ProtocolException)
        {
            End("관리자가 잘못된 데이터를 보내 연결을 끊었습니다.");
        }
    }

    /// <summary>
    /// 재연결 비밀로 giveUp까지 다시 잇기를 되풀이한다. 중계 서버에 관리자가 아직 없거나 네트워크가 끊긴 것은
    /// 다시 해 보고, 그 밖의 거절은 그대로 던진다.
    /// </summary>
    private async Task<MessageChannel> ResumeAsync(DateTime giveUp, CancellationToken ct)
    {
        while (true)
        {
            try { return await OpenAsync(Version, resume: true, ct); }
            catch (Exception e) when (Retryable(e) && !ct.IsCancellationRequested && !_cts.IsCancellationRequested && DateTime.UtcNow < giveUp)
            {
                await Task.Delay(ResumeRetryDelay, ct);
            }
        }
    }

    private static bool Retryable(Exception e) => e is IOException or SocketException or OperationCanceledException
        or RelayRefusedException or System.Security.Authentication.AuthenticationException;

    /// <summary>한 연결에서 메시지를 받는다. 끝났으면 그 까닭, 끊겼으면 null.</summary>
    private async Task<string?> PumpAsync(MessageChannel channel)
    {
        using var pumpCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        var pinger = channel.PingAsync(pumpCts.Token);
        try
        {
            while (true)
            {
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(pumpCts.Token);
                idle.CancelAfter(Protocol.IdleTimeout);
                var (type, payload) = await channel.ReceiveAsync(idle.Token);
                switch (type)
                {
                    case MessageType.Ping:
                        break;
                    case MessageType.Bye:
                        return "상담원이 연결을 끊었습니다.";
                    case MessageType.ResumeGrant:
                        _resumeSecret = ResumeGrantMessage.Decode(payload).Secret;
                        break;
                    default:
                        await HandleAsync(type, payload);
                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
        {
            channel.Dispose();
            return null;
        }
        finally
        {
            pumpCts.Cancel();
            await pinger;
        }
    }

    private void End(string reason)
    {
        if (State == SessionState.Ended) return;
        EndReason = reason;
        _resumeSecret = null;
        _channel?.Dispose();
        OnEnded();
        SetState(SessionState.Ended);
    }
}

/// <summary>중계 서버가 연결을 거절했다(상태 바이트). 글은 RelayRendezvous.DescribeStatus의 것이다.</summary>
internal sealed class RelayRefusedException(byte status) : InvalidOperationException(RelayRendezvous.DescribeStatus(status));

/// <summary>고정 PC의 증명 재료: 등록 번호, 공개키(SubjectPublicKeyInfo), 회사가 서명한 티켓, 개인키, 등록한 관리자 인증서의 해시.</summary>
internal sealed record DeviceCredentials(byte[] DeviceId, byte[] PublicKey, byte[] Ticket, System.Security.Cryptography.ECDsa Key, byte[] CertificateHash);
