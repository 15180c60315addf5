// Stand-in for the counselor's admin program (another program, not in this repo): fixed PCs, which
// it registers with a ticket and calls through the relay.
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ObvaRio.Shared;

namespace ObvaRio.Admin;

public sealed partial class AdminServer
{
    private readonly HashSet<string> _devices = [];
    private string? _relayHost;
    private int _relayPort;

    /// <summary>등록 티켓에 서명하는 키. 기본은 이 인증서의 키다.</summary>
    public ECDsa? TicketKey { get; set; }

    /// <summary>등록해 준 고정 PC들(16진 번호).</summary>
    public IReadOnlyCollection<string> Devices { get { lock (_devices) return _devices.ToArray(); } }

    /// <summary>고정 PC의 등록 요청에 번호와 티켓(FixedDevice.SignTicket)으로 답한다.</summary>
    internal async Task RegisterDeviceAsync(AdminSession session, DeviceRegisterMessage request)
    {
        var id = FixedDevice.NewDeviceId(AgentNumber, DateTime.UtcNow);
        using var own = Certificate.GetECDsaPrivateKey()!;
        var ticket = FixedDevice.SignTicket(TicketKey ?? own, id, request.PublicKey);
        lock (_devices) _devices.Add(Convert.ToHexString(id));
        Log?.Invoke($"고정 PC 등록: {request.Name} ({Convert.ToHexString(id)})");
        await session.SendAsync(MessageType.DeviceRegistered, new DeviceRegisteredMessage(id, ticket).Encode());
    }

    /// <summary>고정 PC의 DeviceAuth: 이 인증서 키로 서명한 티켓과, 그 PC 키로 한 확인값 서명을 본다.</summary>
    private async Task<AdminSession?> DeviceAuthAsync(MessageChannel channel, HelloMessage hello, DeviceAuthMessage auth,
        byte[] serverNonce, CancellationToken ct)
    {
        using var key = Certificate.GetECDsaPublicKey()!;
        if (!FixedDevice.VerifyTicket(key, hello.DeviceId, auth.PublicKey, auth.Ticket)
            || !FixedDevice.VerifyDeviceAuth(auth.PublicKey, auth.Signature, hello.ClientNonce, serverNonce, CertificateHash))
        {
            await channel.SendAsync(MessageType.AuthResult, AuthResultMessage.Fail(AuthStatus.DeviceRejected).Encode(), ct);
            Log?.Invoke("고정 PC 인증 실패");
            return null;
        }
        await channel.SendAsync(MessageType.AuthResult, new AuthResultMessage(AuthStatus.Ok, new byte[Protocol.ProofSize]).Encode(), ct);
        return Started(new AdminSession(this, hello, AuthCrypto.NewResumeSecret()));
    }

    /// <summary>
    /// 중계 서버에서 대기 중인 고정 PC를 부른다(RoleCall, FixedDevice의 상담원 증명). 이어지면 그 세션을 받는다.
    /// 중계 서버의 상태를 돌려준다.
    /// </summary>
    public async Task<byte> CallAsync(byte[] deviceId)
    {
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            await tcp.ConnectAsync(_relayHost ?? "127.0.0.1", _relayPort, _cts.Token);
            var net = tcp.GetStream();
            var room = FixedDevice.RoomId(CertificateHash);
            await net.WriteAsync(RelayRendezvous.EncodeHeader(RelayRendezvous.RoleCall, room), _cts.Token);
            var nonce = new byte[RelayRendezvous.RelayNonceSize];
            await net.ReadExactlyAsync(nonce, _cts.Token);
            using (var key = Certificate.GetECDsaPrivateKey()!)
                await net.WriteAsync(FixedDevice.EncodeAgentProof(Certificate.RawData,
                    FixedDevice.SignAgentProof(key, RelayRendezvous.RoleCall, nonce, deviceId), deviceId), _cts.Token);
            var status = new byte[1];
            await net.ReadExactlyAsync(status, _cts.Token);
            if (status[0] == RelayRendezvous.StatusOk) _ = Task.Run(() => AcceptAsync(net));
            else tcp.Dispose();
            return status[0];
        }
        catch (Exception e) when (e is IOException or SocketException)
        {
            tcp.Dispose();
            throw;
        }
    }
}
