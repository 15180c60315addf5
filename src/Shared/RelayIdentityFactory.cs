using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using ObvaRio.Win7;

namespace ObvaRio.Shared;

/// <summary>
/// 릴레이 신원을 만드는 곳: 운영사 신원 키, 릴레이 서버 키, 권한증.
///
/// <para>키는 모두 ECDSA P-256이다. 릴레이 키의 공개키는 운영사 키로 서명된
/// 권한증에 담기고, 개인키와 함께 신원 파일로 나간다.</para>
/// </summary>
public static class RelayIdentityFactory
{
    /// <summary>릴레이 권한증 기본 유효 기간(년).</summary>
    public const int DefaultIdentityYears = 1;

    /// <summary>
    /// Every key made here is on the P-256 curve.
    /// </summary>
    public static ECDsa CreateKey() => ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>개인키를 <b>비밀번호로 감싼</b> PEM으로 — 파일은 어차피 복사·이동한다.</summary>
    public static string ExportOperatorKeyPem(ECDsa operatorKey, string password)
        => operatorKey.ExportEncryptedPkcs8PrivateKeyPem(
            password,
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 600_000));

    /// <summary>비밀번호로 감싼 PEM에서 운영사 키를 읽는다.</summary>
    public static ECDsa ImportOperatorKeyPem(string pem, string password)
    {
        var key = ECDsa.Create();
        // Throws when the password is wrong or the PEM is not an encrypted key, so no key is
        // returned in either case.
        key.ImportFromEncryptedPem(pem, password);
        return key;
    }

    /// <summary>
    /// The trailing newline is part of the returned line.
    /// </summary>
    public static string OperatorPubLine(ECDsa operatorKey) => Convert.ToBase64String(operatorKey.ExportSubjectPublicKeyInfo()) + "\n";

    /// <summary>개인키 + 권한증 봉투 — 릴레이 서버 머신에 올리는 신원 파일.</summary>
    public static string CreateIdentityJson(ECDsa operatorKey, long now, int years = DefaultIdentityYears)
    {
        // The relay key is disposed when this method returns. Only its exported public and private
        // forms leave.
        using var relayKey = CreateKey();
        // Expiry uses 365-day years with no leap days. For example, one year from now = 0 expires
        // at 31,536,000.
        var identity = new JsonObject
        {
            ["v"] = 1,
            ["kind"] = "relay-identity",
            ["publicKey"] = Convert.ToBase64String(relayKey.ExportSubjectPublicKeyInfo()),
            ["issued"] = now,
            ["expires"] = now + years * 365L * 86400,
        };
        // Only the identity, holding the public key, is signed. The private key sits beside the
        // credential and is not covered by the signature.
        var credential = SignedEnvelope.Create(operatorKey, "TELBENEX-RELAY-ID-v1", identity);
        return new JsonObject
        {
            ["privateKey"] = Convert.ToBase64String(relayKey.ExportPkcs8PrivateKey()),
            ["credential"] = credential.ToJson(),
        }.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>인증서의 공개키(ECDSA SubjectPublicKeyInfo). ECDSA 키가 아니면 null.</summary>
    public static byte[]? CertificatePublicKey(X509Certificate certificate)
    {
        using var cert = new X509Certificate2(certificate);
        using var key = cert.GetECDsaPublicKey();
        // Returns null for certificates whose key is not ECDSA, such as RSA.
        return key?.ExportSubjectPublicKeyInfo();
    }
}
