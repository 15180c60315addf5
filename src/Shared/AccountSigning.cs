using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObvaRio.Shared;

/// <summary>The account signing primitives: one account keypair signs several
/// binding classes, told apart by an ASCII domain label prefix.
/// ECDSA P-256, raw 64-byte IEEE-P1363 signatures, 32-byte nonces,
/// unix-second timestamps. Keys stay structure-agnostic except for the P-256
/// curve OID check.</summary>
public static class AccountSigning
{
    /// <summary>Raw signature size on P-256: 32-byte r || 32-byte s.</summary>
    public const int SignatureSize = 64;

    /// <summary>Nonce size in bytes.</summary>
    public const int NonceSize = 32;

    public const string LabelRelayId = "TELBENEX-RELAY-ID-v1";
    public const string LabelTicket = "TELBENEX-TICKET-v1";
    public const string LabelRenew = "TELBENEX-RENEW-v1";
    public const string LabelChangePassword = "TELBENEX-CHPW-v1";
    public const string LabelLogout = "TELBENEX-LOGOUT-v1";
    /// <summary>Account credential lookup leg.</summary>
    public const string LabelLookup = "TELBENEX-LOOKUP-v1";
    /// <summary>Account-owner management leg.</summary>
    public const string LabelManage = "TELBENEX-MANAGE-v1";
    /// <summary>Permanent-link leg.</summary>
    public const string LabelPark = "TELBENEX-PARK-v1";
    /// <summary>Invitation-approval leg for adding a worker of the same
    /// company.</summary>
    public const string LabelAgent = "TELBENEX-AGENT-v1";
    /// <summary>Company-binding application signature.</summary>
    public const string LabelCompanyBinding = "TELBENEX-COMPANY-BINDING-v1";

    /// <summary>OID of the P-256 curve, the only curve accepted.</summary>
    private const string P256Oid = "1.2.840.10045.3.1.7";

    /// <summary>Signs a label-prefixed list of byte parts with the account key;
    /// the P-1363 raw concatenation r || s (32 bytes each, 64 total). The label
    /// and parts are exactly the bytes verified on the other side.</summary>
    public static byte[] Sign(ECDsa key, string label, params byte[][] parts) =>
        key.SignData(Data(label, parts), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    /// <summary>Verifies a raw 64-byte signature against a public key given as
    /// DER SubjectPublicKeyInfo octets. Verification is structure-agnostic
    /// except for the P-256 curve OID check.</summary>
    public static bool Verify(byte[] publicKeySpki, string label, byte[] signature, params byte[][] parts)
    {
        // Anything other than 64 bytes is rejected before any key import; a DER-encoded signature
        // fails here too.
        if (signature.Length != SignatureSize)
            return false;

        // A null import (bad blob, wrong curve) yields false rather than throwing.
        using var ecdsa = ImportPublicKey(publicKeySpki);
        return ecdsa != null
               && ecdsa.VerifyData(Data(label, parts), signature, HashAlgorithmName.SHA256,
                   DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>Imports a public key from DER SubjectPublicKeyInfo, requiring
    /// whole-blob consumption and the P-256 curve; null otherwise.</summary>
    public static ECDsa ImportPublicKey(byte[] spki)
    {
        // Empty or oversized blobs are refused up front; a P-256 SPKI is well under 256 bytes.
        if (spki.Length is > 256 or 0)
            return null;

        var ecdsa = ECDsa.Create();
        try
        {
            // Trailing bytes after the key make consumed smaller than the blob, which is rejected
            // below.
            ecdsa.ImportSubjectPublicKeyInfo(spki, out int consumed);
            // Only P-256 is accepted; a valid key on another curve still returns null.
            if (consumed == spki.Length
                && ecdsa.ExportParameters(false).Curve.Oid?.Value == P256Oid)
                return ecdsa;
        }
        catch (CryptographicException)
        {
            // malformed / short / trailing garbage: falls through to dispose.
        }
        // Every rejection path ends here so the unreturned instance is always disposed.
        ecdsa.Dispose();
        return null;
    }

    /// <summary>True when the blob is a valid P-256 public key of this
    /// protocol.</summary>
    public static bool IsP256PublicKey(byte[] spki)
    {
        // Disposes the imported key at once; only validity matters.
        using var ecdsa = ImportPublicKey(spki);
        return ecdsa != null;
    }

    /// <summary>
    /// The label and parts are joined with no separators or lengths, so a caller must keep part
    /// boundaries unambiguous, for example by fixed sizes or a single part. Example: label "A" with
    /// parts "BC" and "D" gives the same bytes as "ABC" plus "D".
    /// </summary>
    static byte[] Data(string label, byte[][] parts)
    {
        // ASCII encoding; the labels are plain ASCII, so every label maps one byte per character.
        var data = new List<byte>(Encoding.ASCII.GetBytes(label));
        foreach (var part in parts)
            data.AddRange(part);
        return data.ToArray();
    }

    /// <summary>Current wall time in unix seconds.</summary>
    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Reads a string body field by exact (case-sensitive) name; null
    /// when absent or not a string.</summary>
    internal static string Str(JsonElement e, string name)
    {
        // A JSON null or number under the name yields null, the same as absent.
        if (!e.TryGetProperty(name, out var f) || f.ValueKind != JsonValueKind.String)
            return null;
        return f.GetString();
    }

    /// <summary>Reads an integer body field by exact (case-sensitive) name;
    /// null when absent or not a number.</summary>
    internal static long? Long(JsonElement e, string name)
    {
        // Fractional values or numbers outside the long range fail TryGetInt64 and give null.
        if (!e.TryGetProperty(name, out var f) || f.ValueKind != JsonValueKind.Number
            || !f.TryGetInt64(out long v))
            return null;
        return v;
    }
}
