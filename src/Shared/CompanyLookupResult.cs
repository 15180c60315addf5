/*
 * Turns a relay-signed lookup response into the company code, name and certificate hash that a
 * customer PC checks. Verify first checks the relay signature under a fixed context string and
 * only then parses the body. It requires version 1, kind "lookup", all four fields and a
 * 64-character hex hash. Otherwise it returns null, including for malformed JSON.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using ObvaRio.Win7;

namespace ObvaRio.Shared;

/// <summary>
/// 고객 PC가 "상담원 정보" 조회로 확인하는 최소한의 정체성.
///
/// <para>조회 응답은 릴레이 키로 서명된 레코드(<c>TELBENEX-LOOKUP-v1</c>)만 받아들인다.
/// 서명이나 형식이 맞지 않으면 null이다.</para>
/// </summary>
public sealed record CompanyLookupResult(string CompanyCode, string CompanyName, string CertHash, long Issued)
{
    /// <summary>상담원이 통화로 대조하는 보안 코드(인증서 해시).</summary>
    public string SecurityCode => AuthCrypto.SecurityCode(Convert.FromHexString(CertHash));

    /// <summary>
    /// The signature is checked before parsing, so an unsigned or altered body is never read.
    /// </summary>
    public static CompanyLookupResult? Verify(SignedEnvelope envelope, byte[] relayPublicKey)
    {
        if (!AccountSigning.Verify(relayPublicKey, "TELBENEX-LOOKUP-v1", envelope.Signature, new[] { envelope.Body }))
        {
            return null;
        }

        try
        {
            using var json = JsonDocument.Parse(envelope.Body);
            var root = json.RootElement;
            // The kind check keeps bodies of other kinds from being read as lookups, even when the
            // signature is valid.
            if (AccountSigning.Long(root, "v") != 1 || AccountSigning.Str(root, "kind") != "lookup")
            {
                return null;
            }

            // All four fields are required. The hash may use either hex case because it is
            // lowercased below, and Convert.FromHexString in SecurityCode accepts both cases.
            if (AccountSigning.Str(root, "companyCode") is not { } companyCode
                || AccountSigning.Str(root, "companyName") is not { } companyName
                || AccountSigning.Str(root, "certHash") is not { } hash
                || hash.Length != 64 || !hash.All(Win7Compat.IsAsciiHexDigit)
                || AccountSigning.Long(root, "issued") is not { } issued)
            {
                return null;
            }

            return new CompanyLookupResult(companyCode, companyName, hash.ToLowerInvariant(), issued);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
