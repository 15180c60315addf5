using System.Text.Json;

namespace ObvaRio.Shared;

public sealed partial record LicenseTicket
{
    public const string Kind = "license-ticket";

    /// <summary>Reads the body's fields without checking the signature (Verify does that first);
    /// null when any field is missing or malformed, or the validity window is not one a relay
    /// issues: issued before expires, and no longer than <see cref="ValidSeconds"/>.</summary>
    public static LicenseTicket? Parse(SignedEnvelope envelope)
    {
        try
        {
            using var doc = JsonDocument.Parse(envelope.Body);
            var root = doc.RootElement;
            // Only version 1 is read. Any other version gives null.
            if (AccountSigning.Long(root, "v") is not 1 || AccountSigning.Str(root, "kind") != Kind)
                return null;
            if (AccountSigning.Long(root, "companyId") is not { } companyId
                || AccountSigning.Str(root, "companyCode") is not { } companyCode
                || CompanyCodes.NormalizeCode(companyCode) != companyCode
                || AccountSigning.Str(root, "companyName") is not { } companyName
                || AccountSigning.Long(root, "counselorId") is not { } counselorId
                || AccountSigning.Str(root, "loginId") is not { } loginId
                || AccountSigning.Str(root, "counselorName") is not { } counselorName
                || AccountSigning.Long(root, "agentNumber") is not { } agentNumber
                || AccountSigning.Str(root, "certHash") is not { Length: 64 } certHash
                || !certHash.All(ObvaRio.Win7.Win7Compat.IsAsciiHexDigit)
                || AccountSigning.Str(root, "loginNo") is not { } loginNo
                || AccountSigning.Str(root, "devicePublicKey") is not { } devicePublicKey
                || AccountSigning.Long(root, "issued") is not { } issued
                || AccountSigning.Long(root, "expires") is not { } expires
                || AccountSigning.Long(root, "companyExpires") is not { } companyExpires)
                return null;
            // Bad Base64 throws FormatException, which the catch below turns into null.
            var deviceKey = Convert.FromBase64String(devicePublicKey);
            // agentNumber is range-checked here, before the int cast below.
            if (!AccountSigning.IsP256PublicKey(deviceKey) || agentNumber is < 0 or > AuthCrypto.MaxAgentNumber || issued < 0 || expires <= issued
                || expires - issued > ValidSeconds)
                return null;
            return new LicenseTicket(companyId, companyCode, companyName, counselorId, loginId, counselorName,
                (int)agentNumber, certHash.ToLowerInvariant(), loginNo, deviceKey, issued, expires, companyExpires, envelope);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return null;
        }
    }
}
