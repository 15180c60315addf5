/*
 * Builds the binary messages a client sends to a relay and reads back its server list. Each
 * message starts with a header naming a role and a room, and each proof is a length-prefixed blob
 * signed with ECDSA over labeled data. The licensed variants take an already encoded proof and
 * append ticket and device-key signature data, rewriting the outer length. ServerList checks an
 * operator-signed JSON list of one to four servers. FetchAsync asks a relay over TCP for its list
 * and returns only the envelope it received, without checking its signature.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObvaRio.Shared;

/// <summary>
/// 관제 PC ↔ 중계 서버 프로토콜.
///
/// 헤더: [PRLY][버전][역할][방번호길이][방번호(ASCII)]
///
/// 상태: 0=연결됨, 1=대기 중인 호스트 없음, 2=혼잡, 3=잘못된 요청,
///       4=인증 실패, 5=시도 횟수 초과
/// </summary>
public static class RelayRendezvous
{
    /// <summary>
    /// The four magic bytes fill offsets 0–3 of every header, and EncodeHeader writes the version
    /// at a fixed offset 4, so the magic length must stay four bytes.
    /// </summary>
    public static readonly byte[] Magic = "PRLY"u8.ToArray();

    public const byte Version = 1;

    /// <summary>
    /// Role bytes are written at header offset 5. RoleServers, declared below the room names,
    /// continues the numbering at 21.
    /// </summary>
    public const byte RoleHost = 1;
    public const byte RoleGuest = 2;
    public const byte RoleDevice = 3;
    public const byte RoleList = 4;
    public const byte RoleCall = 5;
    public const byte RoleForget = 6;
    public const byte RoleDeviceLeave = 7;
    public const byte RoleUpdate = 8;
    public const byte RoleHostAuth = 9;
    public const byte RoleDeviceAuth = 10;
    public const byte RoleDeviceLeaveAuth = 11;
    public const byte RoleReportFailure = 12;
    public const byte RoleAccount = 13;
    public const byte RoleManage = 14;
    public const byte RoleDeviceUpdate = 15;
    public const byte RoleLookup = 16;
    public const byte RoleHostLicensed = 17;
    public const byte RoleListV2 = 18;
    public const byte RoleReportSuccess = 19;
    public const byte RoleListV3 = 20;
    /// <summary>
    /// Fixed room names used with service roles instead of a real room id; for example, FetchAsync
    /// sends RoomServers with RoleServers.
    /// </summary>
    public const string RoomAccount = "account";
    public const string RoomManage = "manage";
    public const string RoomLookup = "lookup";
    public const string RoomServers = "servers";
    public const byte RoleServers = 21;
    public const int RelayNonceSize = 32;

    /// <summary>
    /// A relay answers with one status byte. FetchAsync maps 0, 9 and 3 to probe results, and
    /// DescribeStatus turns each value into user text.
    /// </summary>
    public const byte StatusOk = 0;
    public const byte StatusNoHost = 1;
    public const byte StatusBusy = 2;
    public const byte StatusBadRequest = 3;
    public const byte StatusNotAllowed = 4;     // 인증 실패
    public const byte StatusBlocked = 5;
    public const byte StatusNoLicense = 6;      // 이용권 없음/만료(재로그인) 또는 이용 정지
    public const byte StatusLoggedOutElsewhere = 7; // 다른 곳에서 로그인 → 강제 로그아웃됨
    public const byte StatusDeviceLimit = 8;    // 회사 고정 등록 PC 수 한도 초과
    public const byte StatusStandby = 9;        // 대기 중인 서버에 연결됨 → 다른 중계 서버로 다시 연결

    /// <summary>
    /// Report and success proofs throw unless the ticket is exactly this many bytes.
    /// </summary>
    public const int GuestTicketSize = 16;
    /// <summary>
    /// The header stores the room length in a single byte, and EncodeHeader throws outside the
    /// range 1 to 64.
    /// </summary>
    public const int MaxRoomIdBytes = 64;
    public const int HostProofSignatureSize = 64;
    /// <summary>
    /// Upper limit on the body of a licensed host or agent proof, checked before the length is
    /// written into the 16-bit prefix.
    /// </summary>
    public const int MaxLicensedProofBytes = 8192;

    /// <summary>
    /// Each proof kind puts a distinct label in front of its signed data, so a signature made for
    /// one kind does not verify as another.
    /// </summary>
    private static readonly byte[] HostProofLabel = Encoding.ASCII.GetBytes("TELBENEX-RELAY-HOST-v1");
    private static readonly byte[] ReportProofLabel = Encoding.ASCII.GetBytes("TELBENEX-RELAY-REPORT-v1");
    private static readonly byte[] SuccessProofLabel = Encoding.ASCII.GetBytes("TELBENEX-RELAY-SUCCESS-v1");

    /// <summary>
    /// Trims, lowercases and keeps only ASCII a–z and 0–9, so " Ab-12 " becomes "ab12". Input with
    /// no such characters gives "", which EncodeHeader rejects.
    /// </summary>
    public static string NormalizeRoomId(string raw)
    {
        var sb = new StringBuilder(raw.Length);
        foreach (var ch in raw.Trim().ToLowerInvariant())
        {
            if (ch is (>= 'a' and <= 'z') or (>= '0' and <= '9')) sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Only the security code is normalized and the digits are appended unchanged, so ("AB-1",
    /// "0042") gives "ab10042".
    /// </summary>
    public static string RoomId(string securityCode, string agentDigits) =>
        NormalizeRoomId(securityCode) + agentDigits;

    /// <summary>
    /// Layout: magic(4), version, role, room length, then the ASCII room bytes. The length check
    /// runs on the encoded bytes; "servers" yields a 14-byte header.
    /// </summary>
    public static byte[] EncodeHeader(byte role, string roomId)
    {
        var roomBytes = Encoding.ASCII.GetBytes(roomId);
        if (roomBytes.Length is < 1 or > MaxRoomIdBytes)
            throw new ArgumentException("방 번호 길이가 올바르지 않습니다.", nameof(roomId));
        var array = new byte[Magic.Length + 3 + roomBytes.Length];
        var span = array.AsSpan();
        Magic.CopyTo(span);
        span[4] = Version;
        span[5] = role;
        span[6] = (byte)roomBytes.Length;
        roomBytes.CopyTo(span[7..]);
        return array;
    }

    /// <summary>
    /// 서명하는 자료: "TELBENEX-RELAY-HOST-v1" + 중계 확인값 + 방 번호(ASCII)
    /// </summary>
    public static byte[] HostProofData(byte[] relayNonce, string roomId)
    {
        // Plain concatenation with no separators: a 22-byte label, the nonce and the room. A
        // 32-byte nonce and room "ab10042" give 61 bytes.
        var label = HostProofLabel;
        var nonce = relayNonce;
        var room = Encoding.ASCII.GetBytes(roomId);
        var data = new byte[label.Length + nonce.Length + room.Length];
        var offset = 0;
        new ReadOnlySpan<byte>(label).CopyTo(data.AsSpan(offset, label.Length));
        offset += label.Length;
        new ReadOnlySpan<byte>(nonce).CopyTo(data.AsSpan(offset, nonce.Length));
        offset += nonce.Length;
        new ReadOnlySpan<byte>(room).CopyTo(data.AsSpan(offset, room.Length));
        offset += room.Length;
        return data;
    }

    /// <summary>
    /// A host proof carries no extra bytes between the certificate and the signature.
    /// </summary>
    public static byte[] EncodeHostProof(ECDsa certificateKey, byte[] certificateDer,
        byte[] relayNonce, string roomId)
    {
        return EncodeProof(certificateKey, certificateDer, Array.Empty<byte>(),
            HostProofData(relayNonce, roomId));
    }

    /// <summary>
    /// Same layout as the host data, with the 16-byte ticket appended after the room.
    /// </summary>
    public static byte[] ReportProofData(byte[] relayNonce, string roomId, byte[] ticket)
    {
        var data = new List<byte>();
        data.AddRange(ReportProofLabel);
        data.AddRange(relayNonce);
        data.AddRange(Encoding.ASCII.GetBytes(roomId));
        data.AddRange(ticket);
        return data.ToArray();
    }

    /// <summary>
    /// The ticket is both signed and copied in the clear as the proof's extra bytes, so the
    /// receiver can read the ticket it checks the signature against.
    /// </summary>
    public static byte[] EncodeReportProof(ECDsa certificateKey, byte[] certificateDer,
        byte[] relayNonce, string roomId, byte[] ticket)
    {
        if (ticket.Length != GuestTicketSize)
            throw new ArgumentException("고객 표 길이가 올바르지 않습니다.", nameof(ticket));
        return EncodeProof(certificateKey, certificateDer, ticket,
            ReportProofData(relayNonce, roomId, ticket));
    }

    /// <summary>
    /// Identical to ReportProofData except for the label, so a report signature cannot stand in for
    /// a success one.
    /// </summary>
    public static byte[] SuccessProofData(byte[] relayNonce, string roomId, byte[] ticket)
    {
        var data = new List<byte>();
        data.AddRange(SuccessProofLabel);
        data.AddRange(relayNonce);
        data.AddRange(Encoding.ASCII.GetBytes(roomId));
        data.AddRange(ticket);
        return data.ToArray();
    }

    public static byte[] EncodeSuccessProof(ECDsa certificateKey, byte[] certificateDer,
        byte[] relayNonce, string roomId, byte[] ticket)
    {
        if (ticket.Length != GuestTicketSize)
            throw new ArgumentException("고객 표 길이가 올바르지 않습니다.", nameof(ticket));
        return EncodeProof(certificateKey, certificateDer, ticket,
            SuccessProofData(relayNonce, roomId, ticket));
    }

    /// <summary>
    /// Output layout: [u16 LE body length][u16 LE certificate length][certificate
    /// DER][extra][signature]. The signature is r||s in fixed-width fields, 64 bytes for a P-256
    /// key.
    /// </summary>
    private static byte[] EncodeProof(ECDsa certificateKey, byte[] certificateDer,
        byte[] extra, byte[] signedData)
    {
        var signature = certificateKey.SignData(signedData,
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The body counts the 2-byte certificate length field but not the outer prefix. A 500-byte
        // certificate, no extra and a 64-byte signature give a body of 566 and an array of 568.
        var bodyLength = 2 + certificateDer.Length + extra.Length + signature.Length;
        var array = new byte[2 + bodyLength];
        BinaryPrimitives.WriteUInt16LittleEndian(array, (ushort)bodyLength);
        BinaryPrimitives.WriteUInt16LittleEndian(array.AsSpan(2), (ushort)certificateDer.Length);
        certificateDer.CopyTo(array, 4);
        extra.CopyTo(array, 4 + certificateDer.Length);
        signature.CopyTo(array, 4 + certificateDer.Length + extra.Length);
        return array;
    }

    /// <summary>
    /// Starts from a plain host proof, then appends the ticket body length (u16 LE), the ticket
    /// body, the ticket signature, and a device-key signature over the nonce and room under its own
    /// label.
    /// </summary>
    public static byte[] EncodeLicensedHostProof(ECDsa certificateKey, byte[] certificateDer,
        byte[] relayNonce, string roomId, SignedEnvelope ticket, ECDsa deviceKey)
    {
        var outer = EncodeHostProof(certificateKey, certificateDer, relayNonce, roomId);
        var signature = AccountSigning.Sign(deviceKey,
            "TELBENEX-PARK-v1", relayNonce, Encoding.ASCII.GetBytes(roomId));
        // The old 2-byte prefix is dropped and rewritten. With an old body of 566, a 300-byte
        // ticket body and two 64-byte signatures, the new body is 566+2+300+64+64 = 996.
        var oldBody = outer.Length - 2;
        var newBody = oldBody + 2 + ticket.Body.Length + ticket.Signature.Length + signature.Length;
        if (newBody > MaxLicensedProofBytes)
            throw new ArgumentException("관리자 증명이 너무 깁니다.");
        var array = new byte[2 + newBody];
        BinaryPrimitives.WriteUInt16LittleEndian(array, (ushort)newBody);
        // Copying everything after the old prefix keeps the certificate length, certificate and
        // signature at their original offsets.
        outer.AsSpan(2).CopyTo(array.AsSpan(2));
        var offset = 2 + oldBody;
        BinaryPrimitives.WriteUInt16LittleEndian(array.AsSpan(offset), (ushort)ticket.Body.Length);
        offset += 2;
        ticket.Body.CopyTo(array, offset);
        offset += ticket.Body.Length;
        ticket.Signature.CopyTo(array, offset);
        offset += ticket.Signature.Length;
        signature.CopyTo(array, offset);
        return array;
    }

    /// <summary>
    /// Takes a proof that is already encoded. The prefix must equal the remaining length, so a
    /// truncated or padded proof throws before anything is signed.
    /// </summary>
    public static byte[] AppendAgentLicense(byte[] agentProof, byte[] relayNonce, string roomId,
        byte role, SignedEnvelope ticket, ECDsa deviceKey)
    {
        if (agentProof.Length < 2
            || BinaryPrimitives.ReadUInt16LittleEndian(agentProof) != agentProof.Length - 2)
            throw new ArgumentException("상담원 증명 형식이 올바르지 않습니다.", nameof(agentProof));
        // Unlike the host variant, the device signature covers the normalized room id and also the
        // role byte.
        var signature = AccountSigning.Sign(deviceKey,
            "TELBENEX-AGENT-v1", relayNonce, Encoding.ASCII.GetBytes(NormalizeRoomId(roomId)), new[] { role });
        var newBody = agentProof.Length - 2 + 2 + ticket.Body.Length + ticket.Signature.Length + signature.Length;
        if (newBody > MaxLicensedProofBytes)
            throw new ArgumentException("상담원 증명이 너무 깁니다.");
        var array = new byte[2 + newBody];
        BinaryPrimitives.WriteUInt16LittleEndian(array, (ushort)newBody);
        agentProof.AsSpan(2).CopyTo(array.AsSpan(2));
        // agentProof.Length equals 2 plus the old body, which is exactly where the appended data
        // begins.
        var offset = agentProof.Length;
        BinaryPrimitives.WriteUInt16LittleEndian(array.AsSpan(offset), (ushort)ticket.Body.Length);
        offset += 2;
        ticket.Body.CopyTo(array, offset);
        offset += ticket.Body.Length;
        ticket.Signature.CopyTo(array, offset);
        offset += ticket.Signature.Length;
        signature.CopyTo(array, offset);
        return array;
    }

    /// <summary>
    /// Any byte above 9 falls through to the generic invalid-response text.
    /// </summary>
    public static string DescribeStatus(byte status) => status switch
    {
        StatusOk => "연결됨",
        StatusNoHost => "관리자가 접속 대기 중이 아닙니다. 상담원에게 확인해 주세요.",
        StatusBusy => "중계 서버가 혼잡합니다. 잠시 뒤 다시 시도해 주세요.",
        StatusBadRequest => "중계 서버가 요청을 거부했습니다. (중계 서버가 최신 버전인지 확인해 주세요)",
        StatusNotAllowed => "중계 서버가 회사 인증서 확인에 실패했습니다.",
        StatusBlocked => "접속 시도가 너무 많아 잠시 막혔습니다. 10분 뒤 다시 시도해 주세요.",
        StatusNoLicense => "이용권이 없거나 만료되었습니다. 다시 로그인해 주세요. (회사 이용이 정지된 경우 관리자에게 문의)",
        StatusLoggedOutElsewhere => "다른 곳에서 같은 아이디로 로그인되어 로그아웃되었습니다.",
        StatusDeviceLimit => "고정 등록 PC 한도 초과: 이 회사의 고정 등록 PC 수가 한도에 찼습니다. 상담원에게 문의해 주세요.",
        StatusStandby => "중계 서버가 대기 중입니다. 잠시 뒤 다른 중계 서버로 다시 연결합니다.",
        _ => "중계 서버 응답이 올바르지 않습니다.",
    };
}

/// <summary>
/// 관리자가 서명한 등록 중계 서버 표입니다.
/// </summary>
public sealed record ServerList(long Serial, long Issued, IReadOnlyList<ServerList.Entry> Servers,
    SignedEnvelope Envelope)
{
    /// <summary>
    /// Label under which the operator key signs the list body; Verify also requires the body's kind
    /// field to equal Kind.
    /// </summary>
    public const string Label = "TELBENEX-SERVER-LIST-v1";
    public const string Kind = "server-list";
    /// <summary>
    /// Verify rejects lists with zero entries or more than four.
    /// </summary>
    public const int MaxServers = 4;

    /// <summary>
    /// Outcome of FetchAsync: OldRelay means the relay answered BadRequest, and Failed covers
    /// unparsable addresses, network errors, timeouts and unknown statuses.
    /// </summary>
    public enum ProbeResult
    {
        Active,
        Standby,
        OldRelay,
        Failed,
    }

    public sealed record Entry(string Site, string Address);

    /// <summary>
    /// Yields main entries first and then backup entries, each keeping its list order. Entries with
    /// any other site are skipped.
    /// </summary>
    public IEnumerable<string> OrderedAddresses =>
        Servers.Where(s => s.Site == "main").Concat(Servers.Where(s => s.Site == "backup"))
            .Select(s => s.Address);

    /// <summary>운영 관리자 서명키로 등록 중계 서버 목록을 만들어 봉투로 돌려줍니다.</summary>
    public static SignedEnvelope Create(ECDsa operatorKey, long serial, long issued,
        IEnumerable<Entry> servers)
    {
        // Addresses are trimmed before signing, while the site is written as given; Verify later
        // accepts only "main" or "backup".
        var array = new JsonArray();
        foreach (var server in servers)
            array.Add(new JsonObject
            {
                ["site"] = server.Site,
                ["address"] = server.Address.Trim(),
            });
        return SignedEnvelope.Create(operatorKey, Label, new JsonObject
        {
            ["v"] = 1, ["kind"] = Kind, ["serial"] = serial, ["issued"] = issued,
            ["servers"] = array,
        });
    }

    /// <summary>운영 관리자 공개키로 서명된 목록을 확인합니다.</summary>
    public static ServerList? Verify(SignedEnvelope envelope, byte[] operatorPublicKey)
    {
        // An empty key rejects the list before the signature is checked.
        if (operatorPublicKey.Length == 0
            || !AccountSigning.Verify(operatorPublicKey, Label, envelope.Signature, envelope.Body))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(envelope.Body);
            var root = doc.RootElement;
            // A missing v or kind compares unequal and is rejected too.
            if (AccountSigning.Long(root, "v") != 1 || AccountSigning.Str(root, "kind") != Kind)
                return null;
            // The serial must be present and at least 1.
            if (AccountSigning.Long(root, "serial") is not { } serial || serial < 1)
                return null;
            if (AccountSigning.Long(root, "issued") is not { } issued)
                return null;
            if (!root.TryGetProperty("servers", out var servers)
                || servers.ValueKind != JsonValueKind.Array)
                return null;
            // Any entry with a bad site, a missing address, a length outside 1–255 or an address
            // RelayAddress.TryParse rejects fails the whole list.
            var count = servers.GetArrayLength();
            if (count is < 1 or > ServerList.MaxServers)
                return null;
            var entries = new List<Entry>();
            foreach (var item in servers.EnumerateArray())
            {
                var site = AccountSigning.Str(item, "site");
                if (site is not ("main" or "backup")
                    || AccountSigning.Str(item, "address") is not { } address
                    || address.Length is <= 0 or > 255
                    || !RelayAddress.TryParse(address, out _, out _))
                    return null;
                entries.Add(new Entry(site, address));
            }
            // The original envelope is kept so that ToJson re-emits exactly the signed bytes.
            return new ServerList(serial, issued, entries, envelope);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for empty text, unparsable JSON, a malformed envelope or a failed verification.
    /// </summary>
    public static ServerList? FromJson(string json, byte[] operatorPublicKey)
    {
        if (string.IsNullOrEmpty(json))
            return null;
        try
        {
            if (JsonNode.Parse(json) is not { } parsedNode
                || SignedEnvelope.FromJson(parsedNode) is not { } parsed)
                return null;
            return Verify(parsed, operatorPublicKey);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Serializes only the envelope; the other fields come back by running FromJson, which verifies
    /// it again.
    /// </summary>
    public string ToJson() => Envelope.ToJson().ToJsonString();

    /// <summary>
    /// 중계 서버에 목록을 묻는다(역할 RoleServers, 방 RoomServers). 상태 0 뒤, 또는 대기 중인 서버의
    /// 상태 9 뒤에 4바이트 길이 + 목록 봉투(JSON)가 온다. 받은 목록은 서명을 보지 않은 것이다: Envelope만
    /// 믿을 수 있고, 받는 쪽(RelayDirectory.AcceptList)이 제 운영사 키로 검증해 내용을 읽는다.
    /// </summary>
    public static async Task<(ProbeResult Result, ServerList? List)> FetchAsync(string address, TimeSpan timeout,
        CancellationToken ct)
    {
        // An unparsable address is reported as Failed without opening a connection.
        if (!RelayAddress.TryParse(address, out var host, out var port))
            return (ProbeResult.Failed, null);
        using var tcp = new System.Net.Sockets.TcpClient { NoDelay = true };
        // One linked deadline covers the connect, the header write, the status read and the list
        // read together, not each step separately.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        ProbeResult result;
        System.Net.Sockets.NetworkStream net;
        try
        {
            await tcp.ConnectAsync(host, port, deadline.Token);
            net = tcp.GetStream();
            await net.WriteAsync(RelayRendezvous.EncodeHeader(RelayRendezvous.RoleServers, RelayRendezvous.RoomServers), deadline.Token);
            var status = new byte[1];
            await net.ReadExactlyAsync(status, deadline.Token);
            // A relay that does not know the role answers BadRequest: it is reachable, only old.
            result = status[0] switch
            {
                RelayRendezvous.StatusOk => ProbeResult.Active,
                RelayRendezvous.StatusStandby => ProbeResult.Standby,
                RelayRendezvous.StatusBadRequest => ProbeResult.OldRelay,
                _ => ProbeResult.Failed,
            };
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or IOException
            || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            return (ProbeResult.Failed, null);
        }
        // Only Active and Standby relays go on to send a list.
        if (result is ProbeResult.OldRelay or ProbeResult.Failed)
            return (result, null);

        try
        {
            // The relay's answer stands even when its list cannot be read.
            var json = await AccountConnection.ReadAsync(net, 4 * SignedEnvelope.MaxBodyBytes, deadline.Token);
            // A malformed envelope still returns the probe result, with a null list.
            return (result, SignedEnvelope.FromJson(json) is { } envelope
                ? new ServerList(0, 0, Array.Empty<Entry>(), envelope)
                : null);
        }
        catch (Exception ex) when (ex is AccountException or System.Net.Sockets.SocketException or IOException
            || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            // Read errors and timeouts during the list read keep the status-based result.
            return (result, null);
        }
    }
}
