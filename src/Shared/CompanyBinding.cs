/*
 * Produces and checks signed records that tie a company code and name to a certificate hash.
 * Create signs a JSON body carrying version, kind, fields and a lowercased hash with the operator
 * key under a fixed context string, and it returns only the envelope. Verify checks the signature
 * with the operator public key under that same context, then parses the body. It returns a binding
 * only when version, kind and every field are valid. Otherwise it returns null, including when the
 * JSON is malformed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using ObvaRio.Win7;

namespace ObvaRio.Shared;

/// <summary>
/// 조회용 인증서 ↔ 회사 바인딩 한 건. 보관된 곳을 믿지 않고 받는 쪽이
/// 운영사 서명과 인증서 해시 모양을 직접 확인한다.
/// <c>kind</c>가 다르면 다른 종류의 봉투로 보고 받아들이지 않는다.
/// </summary>
public sealed record CompanyBinding(string CompanyCode, string CompanyName, string CertHash, long Issued, SignedEnvelope Envelope)
{
    /// <summary>
    /// Verify rejects bodies whose kind differs, even when they carry a valid operator signature.
    /// </summary>
    public const string Kind = "company-binding";

    /// <summary>
    /// After Verify, CertHash is 64 hex characters, and the code is taken from its first 12 bytes.
    /// </summary>
    public string SecurityCode => AuthCrypto.SecurityCode(Convert.FromHexString(CertHash));

    /// <summary>운영사 신원 키로 서명된 봉투.</summary>
    public static SignedEnvelope Create(ECDsa operatorKey, string companyCode, string companyName, string certHash, long issued)
        => SignedEnvelope.Create(operatorKey, "TELBENEX-COMPANY-BINDING-v1", new JsonObject
        {
            ["v"] = 1,
            ["kind"] = Kind,
            ["companyCode"] = companyCode,
            ["companyName"] = companyName,
            ["certHash"] = certHash.ToLowerInvariant(),
            ["issued"] = issued,
        });

    public static CompanyBinding? Verify(SignedEnvelope envelope, byte[] operatorPublicKey)
    {
        // 비어 있으면 검증할 기준이 없으니 받아들이지 않는다.
        if (operatorPublicKey.Length == 0
            || !AccountSigning.Verify(operatorPublicKey, "TELBENEX-COMPANY-BINDING-v1", envelope.Signature, new[] { envelope.Body }))
        {
            return null;
        }

        try
        {
            using var json = JsonDocument.Parse(envelope.Body);
            var root = json.RootElement;
            // A missing "v" fails this comparison just as a wrong value does.
            if (AccountSigning.Long(root, "v") != 1 || AccountSigning.Str(root, "kind") != Kind)
            {
                return null;
            }

            // The code must already be in normalized form: "abcd" normalizes to "ABCD" and an
            // invalid code to null, and both differ from the input, so both are rejected. A
            // 64-hex-character hash is the size of a SHA-256.
            if (AccountSigning.Str(root, "companyCode") is not { } companyCode
                || CompanyCodes.NormalizeCode(companyCode) != companyCode
                || AccountSigning.Str(root, "companyName") is not { } companyName
                || AccountSigning.Str(root, "certHash") is not { } hash
                || hash.Length != 64 || !hash.All(Win7Compat.IsAsciiHexDigit)
                || AccountSigning.Long(root, "issued") is not { } issued)
            {
                return null;
            }

            // The hash is stored lowercase, and the original envelope is kept with the parsed
            // fields.
            return new CompanyBinding(companyCode, companyName, hash.ToLowerInvariant(), issued, envelope);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
