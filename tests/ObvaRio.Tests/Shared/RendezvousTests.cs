using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ObvaRio.Shared;

namespace ObvaRio.Tests.Shared;

public class RendezvousTests
{
    /// <summary>
    /// Backdated by a day so the certificate is already valid when a test runs.
    /// </summary>
    internal static X509Certificate2 Certificate(ECDsa key) =>
        new CertificateRequest("CN=obvario", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

    [Fact]
    public void Header_IsMagicVersionRoleAndRoom_AndRoomsAreBounded()
    {
        // Lower-cased, non-alphanumerics dropped, agent digits appended: "AB-12 cd" and "07" give
        // "ab12cd07".
        var room = RelayRendezvous.RoomId("AB-12 cd", "07");
        Assert.Equal("ab12cd07", room);
        var header = RelayRendezvous.EncodeHeader(RelayRendezvous.RoleGuest, room);
        // "PRLY", then 1, then the guest role 2, then the room length 8, then the room in ASCII.
        Assert.Equal([.. "PRLY"u8, 1, 2, 8, .. Encoding.ASCII.GetBytes(room)], header);
        Assert.Throws<ArgumentException>(() => RelayRendezvous.EncodeHeader(1, ""));
        // A room must be 1 to 64 characters long, and one with no usable characters normalizes to
        // "".
        Assert.Throws<ArgumentException>(() => RelayRendezvous.EncodeHeader(1, new string('a', 65)));
        Assert.Equal("", RelayRendezvous.NormalizeRoomId("-- !"));
        // A status outside the known set gets the generic bad-reply text.
        Assert.Equal("중계 서버 응답이 올바르지 않습니다.", RelayRendezvous.DescribeStatus(200));
    }

    [Fact]
    public void HostProof_CarriesTheCertificate_AndASignatureOverNonceAndRoom()
    {
        using var key = Signing.Key();
        using var cert = Certificate(key);
        var nonce = RandomNumberGenerator.GetBytes(32);
        var proof = RelayRendezvous.EncodeHostProof(key, cert.RawData, nonce, "room1");

        // A little-endian 2-byte length of the rest, a 2-byte certificate length, the certificate,
        // then the fixed-size signature.
        Assert.Equal(proof.Length - 2, BinaryPrimitives.ReadUInt16LittleEndian(proof));
        var certLength = BinaryPrimitives.ReadUInt16LittleEndian(proof.AsSpan(2));
        Assert.Equal(cert.RawData, proof.AsSpan(4, certLength).ToArray());
        var signature = proof[(4 + certLength)..];
        Assert.Equal(RelayRendezvous.HostProofSignatureSize, signature.Length);
        // The signature is in fixed-width r||s form and covers the nonce and the room, so it fails
        // for any other room.
        Assert.True(key.VerifyData(RelayRendezvous.HostProofData(nonce, "room1"), signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        Assert.False(key.VerifyData(RelayRendezvous.HostProofData(nonce, "room2"), signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    [Fact]
    public void ReportAndLicenceProofs_CheckTheirInputs()
    {
        using var key = Signing.Key();
        var nonce = new byte[32];
        // Both proofs take a 16-byte id: 15 and 17 are refused.
        Assert.Throws<ArgumentException>(() => RelayRendezvous.EncodeReportProof(key, [1], nonce, "r", new byte[15]));
        Assert.Throws<ArgumentException>(() => RelayRendezvous.EncodeSuccessProof(key, [1], nonce, "r", new byte[17]));
        var report = RelayRendezvous.EncodeReportProof(key, [1], nonce, "r", new byte[16]);
        // Report and success data differ for the same inputs, so a signature for one cannot pass
        // as the other.
        Assert.NotEqual(RelayRendezvous.ReportProofData(nonce, "r", new byte[16]), RelayRendezvous.SuccessProofData(nonce, "r", new byte[16]));
        var ticket = new SignedEnvelope(new byte[10], new byte[64]);
        // [5, 0, 1] declares 5 bytes but carries 1, so it is refused.
        Assert.Throws<ArgumentException>(() => RelayRendezvous.AppendAgentLicense([5, 0, 1], nonce, "r", 5, ticket, key));
        var licensed = RelayRendezvous.AppendAgentLicense(report, nonce, "r", 5, ticket, key);
        Assert.Equal(licensed.Length - 2, BinaryPrimitives.ReadUInt16LittleEndian(licensed));
        // The proof grows by 140 bytes: a 2-byte field, the 10-byte ticket body, its 64-byte
        // signature and another 64-byte signature; the outer length is rewritten to match.
        Assert.Equal(report.Length + 2 + 10 + 64 + 64, licensed.Length);
        Assert.Throws<ArgumentException>(() => RelayRendezvous.EncodeLicensedHostProof(key, new byte[8000], nonce, "r", ticket, key));
    }
}

public class FixedDeviceTests
{
    [Fact]
    public void DeviceIds_CarryAgentAndDay_AndOthersAreNotOurs()
    {
        // 23:00 UTC on 4 March is recorded as 2026-03-04, so the day is the UTC date.
        var id = FixedDevice.NewDeviceId(12, new DateTime(2026, 3, 4, 23, 0, 0, DateTimeKind.Utc));
        Assert.Equal((12, new DateOnly(2026, 3, 4)), FixedDevice.Registration(id));
        Assert.Equal("상담원 12 · 2026-03-04", FixedDevice.DescribeRegistration(id));
        // Ids carry random bytes: the same agent and time give a different id each time.
        Assert.NotEqual(id, FixedDevice.NewDeviceId(12, new DateTime(2026, 3, 4, 23, 0, 0, DateTimeKind.Utc)));
        Assert.Throws<ArgumentOutOfRangeException>(() => FixedDevice.NewDeviceId(100, DateTime.UtcNow));
        Assert.Throws<ArgumentOutOfRangeException>(() => FixedDevice.NewDeviceId(-1, DateTime.UtcNow));
        // Ids that NewDeviceId did not make, or that are shorter than 16 bytes, give null.
        Assert.Null(FixedDevice.Registration(new byte[16]));
        Assert.Null(FixedDevice.Registration(id[..15]));
        Assert.Equal("-", FixedDevice.DescribeRegistration([]));
        // Lower-case hex of the 32 bytes: 31 zero bytes then 255 give 62 zeros and "ff".
        Assert.Equal(new string('0', 62) + "ff", FixedDevice.RoomId([.. new byte[31], 255]));
    }

    [Fact]
    public void Tickets_AndDeviceAuth_VerifyOnlyForTheirKeysAndNonces()
    {
        using var company = Signing.Key();
        using var device = Signing.Key();
        var id = FixedDevice.NewDeviceId(1, DateTime.UtcNow);
        var ticket = FixedDevice.SignTicket(company, id, Signing.Public(device));
        Assert.True(FixedDevice.VerifyTicket(company, id, Signing.Public(device), ticket));
        using var other = Signing.Key();
        Assert.False(FixedDevice.VerifyTicket(other, id, Signing.Public(device), ticket));
        Assert.False(FixedDevice.VerifyTicket(company, id, Signing.Public(other), ticket));
        // A ticket one byte short of 64 is refused.
        Assert.False(FixedDevice.VerifyTicket(company, id, Signing.Public(device), ticket[..63]));

        byte[] c = new byte[32], s = new byte[32], h = new byte[32];
        var auth = FixedDevice.SignDeviceAuth(device, c, s, h);
        Assert.True(FixedDevice.VerifyDeviceAuth(Signing.Public(device), auth, c, s, h));
        Assert.False(FixedDevice.VerifyDeviceAuth(Signing.Public(device), auth, c, new byte[32].Select(_ => (byte)1).ToArray(), h));
        // A trailing byte, a malformed key, or a P-384 key all fail; only an exact P-256 key
        // verifies.
        Assert.False(FixedDevice.VerifyDeviceAuth([.. Signing.Public(device), 0], auth, c, s, h));
        Assert.False(FixedDevice.VerifyDeviceAuth([1, 2, 3], auth, c, s, h));
        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        Assert.False(FixedDevice.VerifyDeviceAuth(p384.ExportSubjectPublicKeyInfo(), auth, c, s, h));
    }

    [Fact]
    public void StandbyProof_SignsTheBodyItCarries()
    {
        using var device = Signing.Key();
        var id = FixedDevice.NewDeviceId(1, DateTime.UtcNow);
        var nonce = new byte[32];
        var proof = FixedDevice.EncodeStandbyProof(device, RelayRendezvous.RoleDevice, nonce, "room", [1, 2], id,
            Signing.Public(device), new byte[64], true, "카운터", "PC1", new FixedDevice.StandbyExtra(9, 4, "매장"));
        Assert.Equal(proof.Length - 2, BinaryPrimitives.ReadUInt16LittleEndian(proof));
        // Layout: 2-byte length, body, 64-byte signature.
        var body = proof[2..^64];
        // The first extra value 9 is encoded as 4, the second value, so it is capped at it.
        Assert.Equal(body, FixedDevice.EncodeStandby([1, 2], id, Signing.Public(device), new byte[64], true, "카운터", "PC1",
            new FixedDevice.StandbyExtra(4, 4, "매장"))[2..]);
        // The signature covers role, nonce, room and id as well as the body, so a body cannot be
        // moved to another room.
        Assert.True(device.VerifyData(FixedDevice.RelayDeviceProofData(RelayRendezvous.RoleDevice, nonce, "room", id, body),
            proof[^64..], HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    /// <summary>
    /// Status and session count vary; the 4 after them is the agent limit that shows as "3/4명".
    /// </summary>
    private static PayloadWriter Item(PayloadWriter w, byte status, byte sessions) =>
        w.Bytes(new byte[16]).U8(status).U8(sessions).U8(4).String("이름", 40).String("별칭", 40).String("PC", 64)
            .String("분류", 30).I64(0).I64(0).U8(255).I64(0);

    [Fact]
    public void Lists_DecodeEachFormat_AndRefuseBadStatesOrFormats()
    {
        // Version 1 has no format byte; status 2 decodes as busy and online.
        var v1 = new PayloadWriter().U16(1).Bytes(new byte[16]).U8(2).String("이름", 40).String("PC", 64).I64(0).I64(0).ToArray();
        var device = Assert.Single(FixedDevice.DecodeList(v1));
        Assert.True(device.Busy);
        Assert.True(device.Online);

        var v2 = Item(new PayloadWriter().U8(FixedDevice.ListV2Format).U16(1), 2, 3).ToArray();
        var item = Assert.Single(FixedDevice.DecodeListV2(v2));
        Assert.Equal("지원 중 · 상담원 3/4명", item.StateText);
        Assert.True(item.Renamed);
        Assert.Null(item.ChangedBy);
        Assert.Null(item.ChangedAt);

        // Version 3 appends two U16 values; 5 of 5 reports the quota as full.
        var (devices, quota) = FixedDevice.DecodeListV3(Item(new PayloadWriter().U8(FixedDevice.ListV3Format).U16(1), 0, 0).U16(5).U16(5).ToArray());
        Assert.Equal("오프라인", Assert.Single(devices).StateText);
        Assert.True(quota.Full);

        // A truncated list, a version-3 format byte, status 3 and 5 sessions against a limit of 4
        // are all refused.
        Assert.Throws<ProtocolException>(() => FixedDevice.DecodeListV2(v2[..^1]));
        Assert.Throws<ProtocolException>(() => FixedDevice.DecodeListV2([FixedDevice.ListV3Format, 0, 0]));
        Assert.Throws<ProtocolException>(() => FixedDevice.DecodeListV2(Item(new PayloadWriter().U8(2).U16(1), 3, 0).ToArray()));
        Assert.Throws<ProtocolException>(() => FixedDevice.DecodeListV2(Item(new PayloadWriter().U8(2).U16(1), 1, 5).ToArray()));
        // An empty id list is refused, and update kind 9 is out of range.
        Assert.Throws<ArgumentException>(() => FixedDevice.EncodeUpdateRequest([], FixedDevice.UpdateRename, "x", 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => FixedDevice.EncodeUpdateRequest([new byte[16]], 9, "x", 1));
    }
}
