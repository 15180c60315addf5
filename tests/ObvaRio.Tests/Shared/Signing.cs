using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ObvaRio.Shared;

namespace ObvaRio.Tests.Shared;

/// <summary>Keys and envelopes that the tests make for themselves.</summary>
internal static class Signing
{
    public static ECDsa Key() => RelayIdentityFactory.CreateKey();

    public static byte[] Public(ECDsa key) => key.ExportSubjectPublicKeyInfo();

    public static SignedEnvelope Envelope(ECDsa key, string label, JsonObject body) => SignedEnvelope.Create(key, label, body);

    /// <summary>
    /// Gives a repeatable 64-character lowercase hex digest for each seed. Only the low byte of the
    /// seed counts, so 5 and 261 give the same value.
    /// </summary>
    public static string Hex(int seed) => Convert.ToHexString(SHA256.HashData(new[] { (byte)seed })).ToLowerInvariant();
}
