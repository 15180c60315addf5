namespace ObvaRio.Shared;

/// <summary>A relay credential: the operator-signed statement of the relay's
/// public key, stored verbatim and reproducible byte-for-byte.
/// Immutable: the envelope bytes are the proof.</summary>
public sealed record RelayCredential(
    byte[] PublicKey,
    long Issued,
    long Expires,
    SignedEnvelope Envelope)
{
    /// <summary>Verifies a relay-id response envelope: the operator signature
    /// over the exact body bytes, then the body itself — kind relay-identity,
    /// v 1, skew-clocked validity window. Returns null (invalid) when the
    /// issued field is below <paramref name="highestIssuedSeen"/> — an older
    /// credential cannot replace a newer one.</summary>
    public static RelayCredential Verify(SignedEnvelope envelope, byte[] operatorPublicKey, long now, long highestIssuedSeen = 0)
    {
        // The signature is checked before any parsing, so unauthenticated bytes never reach the
        // JSON reader.
        if (!AccountSigning.Verify(operatorPublicKey, AccountSigning.LabelRelayId,
                envelope.Signature, envelope.Body))
            return null;

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(envelope.Body);
            var root = doc.RootElement;

            // Version and kind must both match exactly; a missing v reads as null and is rejected.
            if (AccountSigning.Long(root, "v") is not 1 || AccountSigning.Str(root, "kind") != "relay-identity")
                return null;
            if (AccountSigning.Str(root, "publicKey") is not { } pub
                || AccountSigning.Long(root, "issued") is not { } issued
                || AccountSigning.Long(root, "expires") is not { } expires)
                return null;

            // Malformed base64 throws FormatException, which is caught below as invalid.
            byte[] relayKey = Convert.FromBase64String(pub);

            // Up to 300 seconds of clock skew is tolerated before issued, but none after expires.
            // Example: issued 1000 accepts now from 700 up to expires. Equal issued to
            // highestIssuedSeen passes, so the same credential can be re-verified.
            if (!AccountSigning.IsP256PublicKey(relayKey) || now < issued - 300 || now > expires
                || issued < 0 || issued < highestIssuedSeen)
                return null;

            return new RelayCredential(relayKey, issued, expires, envelope);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException)
        {
            // Any parse failure is treated as invalid rather than propagated.
            return null;
        }
    }
}
