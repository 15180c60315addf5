// Stand-in for the relay server (another program, not in this repo): host and guest pairing.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ObvaRio.Shared;

namespace ObvaRio.Relay;

public sealed partial class RelayServer
{
    /// <summary>방마다 손님을 기다리는 호스트 연결.</summary>
    private readonly Dictionary<string, Queue<WaitingHost>> _rooms = [];

    private sealed class WaitingHost
    {
        public readonly TaskCompletionSource<Stream> Guest = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// 호스트: 32바이트 확인값을 받아 인증서 키로 서명한 증명(EncodeHostProof)을 보낸다. 방 번호는 그 인증서의
    /// 보안 코드로 시작해야 한다. 받아들이면 상태 0, 손님이 붙으면 1바이트를 보낸 뒤 두 연결을 잇는다.
    /// </summary>
    private async Task HostAsync(Stream net, string room)
    {
        var nonce = RandomNumberGenerator.GetBytes(RelayRendezvous.RelayNonceSize);
        await net.WriteAsync(nonce, _cts.Token);
        var certificate = await ReadProofAsync(net, RelayRendezvous.HostProofData(nonce, room));
        if (certificate is null
            || !room.StartsWith(RelayRendezvous.NormalizeRoomId(AuthCrypto.SecurityCode(SHA256.HashData(certificate))), StringComparison.Ordinal))
        {
            await net.WriteAsync(new[] { RelayRendezvous.StatusNotAllowed }, _cts.Token);
            return;
        }
        var waiting = new WaitingHost();
        lock (_rooms)
        {
            if (!_rooms.TryGetValue(room, out var queue)) _rooms[room] = queue = new();
            queue.Enqueue(waiting);
        }
        await net.WriteAsync(new[] { RelayRendezvous.StatusOk }, _cts.Token);
        Stream guest;
        try { guest = await waiting.Guest.Task.WaitAsync(_cts.Token); }
        finally
        {
            lock (_rooms) if (_rooms.TryGetValue(room, out var queue)) _rooms[room] = new(queue.Where(w => w != waiting));
        }
        try
        {
            await net.WriteAsync(new byte[] { 0 }, _cts.Token);
            await PipeAsync(net, guest);
        }
        finally { waiting.Done.TrySetResult(); }
    }

    /// <summary>손님: 방에 기다리는 호스트가 있으면 상태 0 뒤 호스트와 이어지고, 없으면 상태 1.</summary>
    private async Task GuestAsync(Stream net, string room)
    {
        WaitingHost? host = null;
        lock (_rooms)
            if (_rooms.TryGetValue(room, out var queue) && queue.Count > 0)
                host = queue.Dequeue();
        if (host is null)
        {
            await net.WriteAsync(new[] { RelayRendezvous.StatusNoHost }, _cts.Token);
            return;
        }
        await net.WriteAsync(new[] { RelayRendezvous.StatusOk }, _cts.Token);
        host.Guest.TrySetResult(net);
        await host.Done.Task;
    }

    /// <summary>
    /// 증명(2바이트 길이, 2바이트 인증서 길이, 인증서, 덧붙임, 64바이트 서명)을 읽어 인증서 키로 data의 서명을
    /// 확인한다. 맞으면 인증서, 아니면 null.
    /// </summary>
    private async Task<byte[]?> ReadProofAsync(Stream net, byte[] data)
    {
        var head = new byte[2];
        await net.ReadExactlyAsync(head, _cts.Token);
        var length = BinaryPrimitives.ReadUInt16LittleEndian(head);
        if (length is < 2 + RelayRendezvous.HostProofSignatureSize or > RelayRendezvous.MaxLicensedProofBytes) return null;
        var body = new byte[length];
        await net.ReadExactlyAsync(body, _cts.Token);
        var certLength = BinaryPrimitives.ReadUInt16LittleEndian(body);
        if (2 + certLength + RelayRendezvous.HostProofSignatureSize != length) return null;
        var der = body[2..(2 + certLength)];
        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(der);
            using var key = certificate.GetECDsaPublicKey();
            return key is not null && key.VerifyData(data, body[^RelayRendezvous.HostProofSignatureSize..],
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation) ? der : null;
        }
        catch (CryptographicException) { return null; }
    }

    private async Task PipeAsync(Stream a, Stream b)
    {
        // When one side ends, both are closed, which ends the other copy too.
        await Task.WhenAny(a.CopyToAsync(b, _cts.Token), b.CopyToAsync(a, _cts.Token));
        a.Dispose();
        b.Dispose();
    }
}
