// Stand-in for the relay server (another program, not in this repo): host and guest pairing, and
// the fixed PCs' standby, call and leave.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ObvaRio.Shared;

namespace ObvaRio.Relay;

public sealed partial class RelayServer
{
    /// <summary>방마다 손님(또는 상담원의 호출)을 기다리는 연결: 관리자 호스트, 또는 DeviceId가 있는 고정 PC의 대기.</summary>
    private readonly Dictionary<string, List<Waiter>> _rooms = [];
    /// <summary>등록을 해제한 고정 PC(16진 번호). 다시는 대기하지 못한다.</summary>
    private readonly HashSet<string> _removedDevices = [];

    private sealed class Waiter(Stream stream, byte[]? deviceId)
    {
        public Stream Stream { get; } = stream;
        public byte[]? DeviceId { get; } = deviceId;
        public readonly TaskCompletionSource<Stream> Guest = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// 호스트: 32바이트 확인값을 받아 인증서 키로 서명한 증명(EncodeHostProof)을 보낸다. 방 번호는 그 인증서의
    /// 보안 코드로 시작해야 한다. 받아들이면 상태 0, 손님이 붙으면 1바이트를 보낸 뒤 두 연결을 잇는다.
    /// </summary>
    private async Task HostAsync(Stream net, string room)
    {
        var nonce = await SendNonceAsync(net);
        var body = await ReadBodyAsync(net);
        var certificate = body is null ? null : BinaryPrimitives.ReadUInt16LittleEndian(body) is var length
            && 2 + length + RelayRendezvous.HostProofSignatureSize == body.Length ? body[2..(2 + length)] : null;
        if (certificate is null
            || !Signed(certificate, RelayRendezvous.HostProofData(nonce, room), body![^RelayRendezvous.HostProofSignatureSize..])
            || !room.StartsWith(RelayRendezvous.NormalizeRoomId(AuthCrypto.SecurityCode(SHA256.HashData(certificate))), StringComparison.Ordinal))
        {
            await net.WriteAsync(new[] { RelayRendezvous.StatusNotAllowed }, _cts.Token);
            return;
        }
        await WaitAsync(net, room, null);
    }

    /// <summary>손님: 방에 기다리는 호스트가 있으면 상태 0 뒤 호스트와 이어지고, 없으면 상태 1.</summary>
    private Task GuestAsync(Stream net, string room) => PairAsync(net, room, null);

    /// <summary>
    /// 고정 PC의 대기(RoleDevice)와 등록 해제(RoleDeviceLeaveAuth): FixedDevice.EncodeStandbyProof. 방은 인증서 해시,
    /// 티켓은 그 인증서 키의 서명, 증명은 PC 키의 서명이어야 한다.
    /// </summary>
    private async Task DeviceAsync(Stream net, string room, byte role)
    {
        var nonce = await SendNonceAsync(net);
        var body = await ReadBodyAsync(net);
        byte[]? deviceId = null;
        try
        {
            if (body is not null && body.Length > AccountSigning.SignatureSize)
            {
                var signed = body[..^AccountSigning.SignatureSize];
                var r = new PayloadReader(signed);
                var certificate = r.Bytes(r.U16());
                var id = r.Bytes(FixedDevice.DeviceIdSize);
                var publicKey = r.Bytes(r.U16());
                var ticket = r.Bytes(FixedDevice.SignatureSize);
                using var cert = X509CertificateLoader.LoadCertificate(certificate);
                using var company = cert.GetECDsaPublicKey();
                if (room == FixedDevice.RoomId(SHA256.HashData(certificate)) && company is not null
                    && FixedDevice.VerifyTicket(company, id, publicKey, ticket)
                    && AccountSigning.ImportPublicKey(publicKey) is { } device)
                {
                    using (device)
                        if (device.VerifyData(FixedDevice.RelayDeviceProofData(role, nonce, room, id, signed), body[^AccountSigning.SignatureSize..],
                                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                            deviceId = id;
                }
            }
        }
        catch (Exception e) when (e is ProtocolException or CryptographicException) { }
        if (deviceId is null)
        {
            await net.WriteAsync(new[] { RelayRendezvous.StatusNotAllowed }, _cts.Token);
            return;
        }
        if (role == RelayRendezvous.RoleDeviceLeaveAuth)
        {
            Waiter[] standing;
            lock (_rooms)
            {
                _removedDevices.Add(Convert.ToHexString(deviceId));
                standing = _rooms.GetValueOrDefault(room, []).Where(w => w.DeviceId is { } d && d.SequenceEqual(deviceId)).ToArray();
                foreach (var waiter in standing) _rooms[room].Remove(waiter);
            }
            foreach (var waiter in standing) waiter.Stream.Dispose();
            await net.WriteAsync(new[] { RelayRendezvous.StatusOk }, _cts.Token);
            return;
        }
        await WaitAsync(net, room, deviceId);
    }

    /// <summary>
    /// 상담원의 호출(RoleCall): FixedDevice.EncodeAgentProof. 방의 인증서 키로 서명했으면 그 PC의 대기 연결과 잇는다.
    /// 대기 중인 것이 없으면 상태 1.
    /// </summary>
    private async Task CallAsync(Stream net, string room)
    {
        var nonce = await SendNonceAsync(net);
        var body = await ReadBodyAsync(net);
        byte[]? deviceId = null;
        if (body is not null && body.Length > 2 + AccountSigning.SignatureSize + FixedDevice.DeviceIdSize)
        {
            var length = BinaryPrimitives.ReadUInt16LittleEndian(body);
            if (2 + length + AccountSigning.SignatureSize + FixedDevice.DeviceIdSize == body.Length)
            {
                var certificate = body[2..(2 + length)];
                var id = body[^FixedDevice.DeviceIdSize..];
                var signature = body[(2 + length)..^FixedDevice.DeviceIdSize];
                if (room == FixedDevice.RoomId(SHA256.HashData(certificate))
                    && Signed(certificate, FixedDevice.AgentProofData(RelayRendezvous.RoleCall, nonce, id), signature))
                    deviceId = id;
            }
        }
        if (deviceId is null)
        {
            await net.WriteAsync(new[] { RelayRendezvous.StatusNotAllowed }, _cts.Token);
            return;
        }
        await PairAsync(net, room, deviceId);
    }

    /// <summary>방에서 기다리는 연결(호스트, 또는 그 번호의 고정 PC)과 잇는다. 없으면 상태 1.</summary>
    private async Task PairAsync(Stream net, string room, byte[]? deviceId)
    {
        Waiter? waiter;
        lock (_rooms)
        {
            var list = _rooms.GetValueOrDefault(room, []);
            waiter = list.FirstOrDefault(w => deviceId is null ? w.DeviceId is null : w.DeviceId is { } d && d.SequenceEqual(deviceId));
            if (waiter is not null) list.Remove(waiter);
        }
        if (waiter is null)
        {
            await net.WriteAsync(new[] { RelayRendezvous.StatusNoHost }, _cts.Token);
            return;
        }
        await net.WriteAsync(new[] { RelayRendezvous.StatusOk }, _cts.Token);
        waiter.Guest.TrySetResult(net);
        await waiter.Done.Task;
    }

    /// <summary>
    /// 기다리는 쪽: 상태 0을 보내고 짝이 오기를 기다린다. 그 사이 연결이 닫히면 방에서 뺀다. 짝이 오면 1바이트를 보내고
    /// 두 연결을 잇는다. 닫힘을 살피려고 먼저 읽어 둔 바이트는 짝에게 먼저 넘긴다.
    /// </summary>
    private async Task WaitAsync(Stream net, string room, byte[]? deviceId)
    {
        var waiter = new Waiter(net, deviceId);
        bool removed;
        lock (_rooms)
        {
            // Checked with the add under one lock, so a PC that left in between cannot stand again.
            removed = deviceId is not null && _removedDevices.Contains(Convert.ToHexString(deviceId));
            if (!removed)
            {
                if (!_rooms.TryGetValue(room, out var list)) _rooms[room] = list = [];
                list.Add(waiter);
            }
        }
        if (removed)
        {
            await net.WriteAsync(new[] { RelayRendezvous.StatusNotAllowed }, _cts.Token);
            return;
        }
        await net.WriteAsync(new[] { RelayRendezvous.StatusOk }, _cts.Token);
        var probe = new byte[1];
        var spoke = net.ReadAsync(probe, _cts.Token).AsTask();
        if (await Task.WhenAny(waiter.Guest.Task, spoke) != waiter.Guest.Task)
        {
            lock (_rooms) _rooms.GetValueOrDefault(room)?.Remove(waiter);
            return;
        }
        var guest = waiter.Guest.Task.Result;
        try
        {
            await net.WriteAsync(new byte[] { 0 }, _cts.Token);
            var toWaiter = guest.CopyToAsync(net, _cts.Token);
            var toGuest = Task.Run(async () =>
            {
                var read = await spoke;
                if (read == 0) return;
                await guest.WriteAsync(probe.AsMemory(0, read), _cts.Token);
                await net.CopyToAsync(guest, _cts.Token);
            });
            await Task.WhenAny(toWaiter, toGuest);
        }
        finally
        {
            net.Dispose();
            guest.Dispose();
            waiter.Done.TrySetResult();
        }
    }

    private async Task<byte[]> SendNonceAsync(Stream net)
    {
        var nonce = RandomNumberGenerator.GetBytes(RelayRendezvous.RelayNonceSize);
        await net.WriteAsync(nonce, _cts.Token);
        return nonce;
    }

    /// <summary>2바이트 길이 뒤의 증명 본문. 길이가 맞지 않으면 null.</summary>
    private async Task<byte[]?> ReadBodyAsync(Stream net)
    {
        var head = new byte[2];
        await net.ReadExactlyAsync(head, _cts.Token);
        var length = BinaryPrimitives.ReadUInt16LittleEndian(head);
        if (length is < 2 + RelayRendezvous.HostProofSignatureSize or > RelayRendezvous.MaxLicensedProofBytes) return null;
        var body = new byte[length];
        await net.ReadExactlyAsync(body, _cts.Token);
        return body;
    }

    /// <summary>인증서(DER)의 ECDSA 키로 data에 한 서명인지.</summary>
    private static bool Signed(byte[] certificateDer, byte[] data, byte[] signature)
    {
        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(certificateDer);
            using var key = certificate.GetECDsaPublicKey();
            return key is not null && key.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException) { return false; }
    }
}
