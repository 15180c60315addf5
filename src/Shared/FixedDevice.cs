/*
 * Builds and checks the byte messages that pass between fixed PCs, the company key and the relay:
 * device IDs, tickets, authentication and proof signatures, standby announcements, update requests
 * and device lists. Every signature is ECDSA over SHA-256 in the fixed 64-byte P1363 form. Each
 * signed buffer starts with its own ASCII label. Encoders write fields with PayloadWriter, and
 * most wrap the result in a two-byte little-endian length. Decoders read the same field order with
 * PayloadReader and call End after the last field.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Buffers.Binary;
using ObvaRio.Win7;

namespace ObvaRio.Shared;

/// <summary>고정PC 와 상담원 사이에서 오가는 서명·표기를 만든다.</summary>
public static class FixedDevice
{
    /// <summary>
    /// Each signing path puts a different label first, so a signature made for one purpose (ticket,
    /// device auth, agent proof, relay device proof) cannot verify as another.
    /// </summary>
    private static readonly byte[] TicketLabel = Encoding.ASCII.GetBytes("TELBENEX-PCH-v1/device-ticket");
    private static readonly byte[] DeviceAuthLabel = Encoding.ASCII.GetBytes("TELBENEX-PCH-v1/device-auth");
    private static readonly byte[] AgentLabel = Encoding.ASCII.GetBytes("TELBENEX-RELAY-v1/agent");
    private static readonly byte[] RelayDeviceLabel = Encoding.ASCII.GetBytes("TELBENEX-RELAY-DEVICE-v1");
    /// <summary>
    /// Every ID from NewDeviceId starts with these four bytes, and Registration returns null for
    /// IDs that do not.
    /// </summary>
    private static readonly byte[] DeviceIdMagic = "PCH1"u8.ToArray();
    private static readonly DateTime Epoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public const int DeviceIdSize = 16;
    /// <summary>
    /// A P1363 P-256 signature is two 32-byte integers. The verifiers reject any other length, and
    /// the constant is also used as the machine-name length limit.
    /// </summary>
    public const int SignatureSize = 64;
    public const int MaxPublicKeyBytes = 256;
    public const int MaxCertificateBytes = 4096;
    public const int MaxNameLength = 40;

    public const int MaxCategoryLength = 30;

    public const int MaxUpdateDevices = 100;

    private const DSASignatureFormat SigFormat = DSASignatureFormat.IeeeP1363FixedFieldConcatenation;

    public const byte StandbyExtraVersion = 1;

    /// <summary>
    /// Optional tail of a standby body. Sessions and MaxSessions are clamped to 0..4 when written.
    /// </summary>
    public sealed record StandbyExtra(int Sessions, int MaxSessions, string Category);

    // 상담원 쪽에서 고정PC 이름을 바꾸거나 별칭을 붙이거나 떼기
    public const byte UpdateRename = 1;
    public const byte UpdateCategory = 2;

    // 중계 서버 목록(v2)과 그 위에 쌓는 한도(v3)
    public const byte ListV2Format = 2;
    public const byte ListV3Format = 3;

    /// <summary>
    /// Layout: bytes 0-3 magic, byte 4 agent number 0..99, bytes 5-6 whole days since 1970
    /// (little-endian), bytes 7-15 random. Example: agent 7 issued 1970-01-11 gives id[4]=7 and
    /// id[5..6]=0A 00. The time of day is dropped because .Days truncates.
    /// </summary>
    public static byte[] NewDeviceId(int agentNumber, DateTime issuedUtc)
    {
        Win7Compat.ThrowIfNegative(agentNumber);
        Win7Compat.ThrowIfGreaterThan(agentNumber, 99);
        var id = new byte[DeviceIdSize];
        DeviceIdMagic.CopyTo(id, 0);
        id[4] = (byte)agentNumber;
        BinaryPrimitives.WriteUInt16LittleEndian(id.AsSpan(5), (ushort)(issuedUtc.ToUniversalTime() - Epoch).Days);
        RandomNumberGenerator.Fill(id.AsSpan(7));
        return id;
    }

    /// <summary>
    /// Reverses NewDeviceId. The random tail is not checked, so any 16 bytes with the magic and an
    /// agent byte of 99 or less parse. Day count 10 comes back as 1970-01-11.
    /// </summary>
    public static (int AgentNumber, DateOnly Issued)? Registration(byte[] deviceId)
    {
        if (deviceId.Length != DeviceIdSize || !deviceId.AsSpan(0, 4).SequenceEqual(DeviceIdMagic) || deviceId[4] > 99)
            return null;
        var days = BinaryPrimitives.ReadUInt16LittleEndian(deviceId.AsSpan(5));
        return (deviceId[4], DateOnly.FromDateTime(Epoch.AddDays(days)));
    }

    /// <summary>
    /// Gives text such as "상담원 07 · 1970-01-11", or "-" when the ID does not parse.
    /// </summary>
    public static string DescribeRegistration(byte[] deviceId)
    {
        var registration = Registration(deviceId);
        return registration is { } value ? $"상담원 {value.AgentNumber:D2} · {value.Issued:yyyy-MM-dd}" : "-";
    }

    /// <summary>방 번호. 인증서 지문을 소문자 16진수로 풀어놓는다.</summary>
    public static string RoomId(byte[] certificateHash) =>
        Convert.ToHexString(certificateHash).ToLowerInvariant();

    /// <summary>
    /// The company key signs label + device ID + device public key, which binds that key to that
    /// ID. VerifyTicket rebuilds the same bytes through TicketData.
    /// </summary>
    public static byte[] SignTicket(ECDsa companyKey, byte[] deviceId, byte[] devicePublicKey) =>
        companyKey.SignData(TicketData(deviceId, devicePublicKey), HashAlgorithmName.SHA256, SigFormat);

    /// <summary>
    /// The length check runs first, so a ticket of the wrong size fails without calling VerifyData.
    /// </summary>
    public static bool VerifyTicket(ECDsa companyPublicKey, byte[] deviceId, byte[] devicePublicKey, byte[] ticket) =>
        ticket.Length == SignatureSize &&
        companyPublicKey.VerifyData(TicketData(deviceId, devicePublicKey), ticket, HashAlgorithmName.SHA256, SigFormat);

    private static byte[] TicketData(byte[] deviceId, byte[] devicePublicKey) =>
        [.. TicketLabel, .. deviceId, .. devicePublicKey];

    /// <summary>
    /// Signs both nonces and the certificate hash, so the proof covers only this exchange over this
    /// certificate. VerifyDeviceAuth must be given the same four values in the same order.
    /// </summary>
    public static byte[] SignDeviceAuth(ECDsa deviceKey, byte[] clientNonce, byte[] serverNonce, byte[] certificateHash)
    {
        var key = deviceKey;

        return key.SignData([.. DeviceAuthLabel, .. clientNonce, .. serverNonce, .. certificateHash], 
            HashAlgorithmName.SHA256, SigFormat);
    }

    /// <summary>
    /// Any CryptographicException from import or verify becomes false rather than propagating.
    /// </summary>
    public static bool VerifyDeviceAuth(byte[] devicePublicKey, byte[] signature, byte[] clientNonce, byte[] serverNonce, byte[] certificateHash)
    {
        if (signature.Length != SignatureSize)
            return false;
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(devicePublicKey, out var read);
            // The import must consume the whole buffer, so trailing bytes are rejected. KeySize is
            // in bits, so only 256-bit keys pass.
            if (read != devicePublicKey.Length || key.KeySize != MaxPublicKeyBytes)
                return false;
            return key.VerifyData([.. DeviceAuthLabel, .. clientNonce, .. serverNonce, .. certificateHash], signature.AsSpan(), HashAlgorithmName.SHA256, SigFormat);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Public so a verifier can rebuild the exact bytes that SignAgentProof signs. The role byte
    /// sits between the label and the relay nonce.
    /// </summary>
    public static byte[] AgentProofData(byte role, byte[] relayNonce, byte[] deviceId) =>
        [.. AgentLabel, role, .. relayNonce, .. deviceId];

    public static byte[] SignAgentProof(ECDsa companyKey, byte role, byte[] relayNonce, byte[] deviceId) =>
        companyKey.SignData(AgentProofData(role, relayNonce, deviceId), HashAlgorithmName.SHA256, SigFormat);

    public static byte[] EncodeStandby(byte[] certificateDer, byte[] deviceId, byte[] publicKey, byte[] ticket, bool busy, string name, string machineName, StandbyExtra? extra = null) =>
        WithLength(StandbyBody(certificateDer, deviceId, publicKey, ticket, busy, name, machineName, extra));

    /// <summary>
    /// Signs RelayDeviceProofData, which holds a SHA-256 of the body rather than the body itself.
    /// The 64-byte signature is then appended after the body inside one length prefix, so a
    /// receiver takes the last 64 bytes as the signature.
    /// </summary>
    public static byte[] EncodeStandbyProof(ECDsa deviceKey, byte role, byte[] relayNonce, string roomId, byte[] certificateDer,
        byte[] deviceId, byte[] publicKey, byte[] ticket, bool busy, string name, string machineName, StandbyExtra? extra = null)
    {
        var body = StandbyBody(certificateDer, deviceId, publicKey, ticket, busy, name, machineName, extra);
        var signature = deviceKey.SignData(RelayDeviceProofData(role, relayNonce, roomId, deviceId, body), HashAlgorithmName.SHA256, SigFormat);
        return WithLength([.. body, .. signature]);
    }

    /// <summary>
    /// roomId is encoded as ASCII. RoomId produces lowercase hex, which ASCII covers.
    /// </summary>
    public static byte[] RelayDeviceProofData(byte role, byte[] relayNonce, string roomId, byte[] deviceId, byte[] body) =>
        [.. RelayDeviceLabel, role, .. relayNonce, .. Encoding.ASCII.GetBytes(roomId), .. deviceId, .. Win7Compat.Sha256HashData(body)];

    /// <summary>
    /// Field order: certificate length (u16), certificate, device ID (no length prefix), key length
    /// (u16), key, ticket (no length prefix), busy flag, name (limit 40), machine name (limit 64).
    /// The extra block is appended only when given, led by version 1.
    /// </summary>
    private static byte[] StandbyBody(byte[] certificateDer, byte[] deviceId, byte[] publicKey, byte[] ticket, bool busy, string name, string machineName, StandbyExtra? extra)
    {
        var writer = new PayloadWriter()
            .U16((ushort)certificateDer.Length).Bytes(certificateDer).Bytes(deviceId)
            .U16((ushort)publicKey.Length).Bytes(publicKey).Bytes(ticket).Bool(busy)
            .String(name, MaxNameLength).String(machineName, SignatureSize);
        if (extra is not null)
            writer.U8(StandbyExtraVersion)
                .U8((byte)Math.Clamp(extra.Sessions, 0, 4))
                .U8((byte)Math.Clamp(extra.MaxSessions, 0, 4))
                .String(extra.Category, MaxCategoryLength);
        return writer.ToArray();
    }

    public static byte[] EncodeAgentProof(byte[] certificateDer, byte[] signature, byte[] deviceId) =>
        WithLength(new PayloadWriter().U16((ushort)certificateDer.Length).Bytes(certificateDer).Bytes(signature).Bytes(deviceId).ToArray());

    /// <summary>
    /// Prefixes the body with its length as two little-endian bytes. A 300-byte body gets 2C 01.
    /// </summary>
    private static byte[] WithLength(byte[] body)
    {
        var data = new byte[2 + body.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(data, (ushort)body.Length);
        body.CopyTo(data, 2);
        return data;
    }

    // 상담원 쪽에서 고정PC 이름을 바꾸거나 별칭을 붙이거나 떼기
    public static byte[] EncodeUpdateRequest(IReadOnlyList<byte[]> deviceIds, byte op, string value, int agentNumber)
    {
        // Accepts between 1 and 100 IDs, so the count fits the single byte written next.
        if (deviceIds.Count > MaxUpdateDevices || deviceIds.Count == 0)
            throw new ArgumentException("바꿀 PC 수가 올바르지 않습니다.", nameof(deviceIds));
        if (op != UpdateRename && op != UpdateCategory)
            throw new ArgumentOutOfRangeException(nameof(op));
        var w = new PayloadWriter().U8((byte)deviceIds.Count);
        foreach (var id in deviceIds)
        {
            // A wrong-sized ID throws partway through writing. Nothing is returned, so the partial
            // buffer is dropped.
            if (id.Length != DeviceIdSize)
                throw new ArgumentException("PC 번호가 올바르지 않습니다.", nameof(deviceIds));
            w.Bytes(id);
        }
        // The value limit follows the op: 40 for rename, 30 for category. An agent number outside
        // 0..99 is sent as 0xFF, which the list decoders turn into ChangedBy null because it is
        // above 99.
        return w.U8(op).String(value, op == UpdateRename ? MaxNameLength : MaxCategoryLength)
            .U8(agentNumber is >= 0 and <= 99 ? (byte)agentNumber : (byte)0xFF)
            .ToArray();
    }

    /// <summary>
    /// Version 2 is a format byte followed by the items. End is called after the last item.
    /// </summary>
    public static List<FixedDeviceInfo> DecodeListV2(byte[] payload)
    {
        var r = new PayloadReader(payload);
        if (r.U8() != ListV2Format)
            throw new ProtocolException("중계 서버 목록 형식을 모릅니다");
        var list = ReadListV2Items(r);
        r.End();
        return list;
    }

    /// <summary>
    /// Version 3 is the version 2 item block followed by two u16 quota values.
    /// </summary>
    public static (List<FixedDeviceInfo> Devices, FixedDeviceQuota Quota) DecodeListV3(byte[] payload)
    {
        var r = new PayloadReader(payload);
        if (r.U8() != ListV3Format)
            throw new ProtocolException("중계 서버 목록 형식을 모릅니다");
        var list = ReadListV2Items(r);
        // C# evaluates arguments left to right, so the first u16 read goes to the first
        // FixedDeviceQuota parameter.
        var quota = new FixedDeviceQuota(r.U16(), r.U16());
        r.End();
        return (list, quota);
    }

    /// <summary>
    /// Status 0 gives Online false. Status 1 and 2 give Online true, and only status 2 sets the
    /// constructor's fourth argument. Values above the allowed ranges throw before any strings are
    /// read.
    /// </summary>
    private static List<FixedDeviceInfo> ReadListV2Items(PayloadReader r)
    {
        var count = r.U16();
        var list = new List<FixedDeviceInfo>(count);
        for (var i = 0; i < count; i++)
        {
            var id = r.Bytes(DeviceIdSize);
            var status = r.U8();
            var sessions = r.U8();
            var maxSessions = r.U8();
            if (status > 2 || sessions > 4 || maxSessions > 4)
                throw new ProtocolException("목록 상태 값이 잘못되었습니다");
            var name = r.String(MaxNameLength);
            var clientName = r.String(MaxNameLength);
            var machine = r.String(SignatureSize);
            var category = r.String(MaxCategoryLength);
            // Timestamps arrive as Unix seconds and are converted to local time.
            var issuedUtc = DateTimeOffset.FromUnixTimeSeconds(r.I64()).LocalDateTime;
            var lastSeenUtc = DateTimeOffset.FromUnixTimeSeconds(r.I64()).LocalDateTime;
            var agentNumber = r.U8();
            // A change time of zero or less means no change is recorded, and ChangedAt becomes
            // null.
            var touched = r.I64();
            list.Add(new FixedDeviceInfo(id, name, machine, status == 2, issuedUtc)
            {
                Online = status != 0,
                LastSeen = lastSeenUtc,
                ClientName = clientName,
                Category = category,
                Sessions = sessions,
                MaxSessions = maxSessions,
                ChangedBy = agentNumber > 99 ? null : agentNumber,
                ChangedAt = touched <= 0 ? null : DateTimeOffset.FromUnixTimeSeconds(touched).LocalDateTime
            });
        }
        return list;
    }

    /// <summary>
    /// Older list layout: no format byte, and no sessions, client name, category or change fields.
    /// Each item is ID, status, name, machine name and two timestamps.
    /// </summary>
    public static List<FixedDeviceInfo> DecodeList(byte[] payload)
    {
        var r = new PayloadReader(payload);
        var count = r.U16();
        var list = new List<FixedDeviceInfo>(count);
        for (var i = 0; i < count; i++)
        {
            var id = r.Bytes(DeviceIdSize);
            var status = r.U8();
            if (status > 2)
                throw new ProtocolException("목록 상태 값이 잘못되었습니다");
            var name = r.String(MaxNameLength);
            var machine = r.String(SignatureSize);
            var issuedUtc = DateTimeOffset.FromUnixTimeSeconds(r.I64()).LocalDateTime;
            var lastSeenUtc = DateTimeOffset.FromUnixTimeSeconds(r.I64()).LocalDateTime;
            list.Add(new FixedDeviceInfo(id, name, machine, status == 2, issuedUtc) { Online = status != 0, LastSeen = lastSeenUtc });
        }
        r.End();
        return list;
    }

    /// <summary>
    /// Gives the raw DER bytes, the form the certificateDer parameters above expect.
    /// </summary>
    public static byte[] CertificateDer(X509Certificate certificate) => certificate.GetRawCertData();
}
