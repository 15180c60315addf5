using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ObvaRio.Shared;

/// <summary>The one signed packet shape of the account protocol: the body
/// survives the relay verbatim, so the signature is over exactly the received
/// bytes — no canonicalisation step.</summary>
public sealed record SignedEnvelope(byte[] Body, byte[] Signature)
{
    /// <summary>Relay-leg length cap.</summary>
    public const int MaxBodyBytes = 16 * 1024;

    /// <summary>
    /// Base64 keeps the exact body bytes intact through JSON transport, so the receiver verifies
    /// the same bytes that were signed.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["body"] = Convert.ToBase64String(Body),
        ["sig"] = Convert.ToBase64String(Signature),
    };

    /// <summary>The inverse of <see cref="ToJson"/>: null for anything that is not an object with
    /// Base64 "body" and "sig" strings, or whose body is over <see cref="MaxBodyBytes"/>.</summary>
    public static SignedEnvelope? FromJson(JsonNode? node)
    {
        try
        {
            if (node is not JsonObject obj
                || obj["body"] is not JsonValue bodyNode || !bodyNode.TryGetValue<string>(out var body)
                || obj["sig"] is not JsonValue sigNode || !sigNode.TryGetValue<string>(out var sig))
                return null;
            // The length is checked on the Base64 text first, so an oversized body is never decoded.
            if (body.Length > (MaxBodyBytes + 2) / 3 * 4)
                return null;
            var bytes = Convert.FromBase64String(body);
            return bytes.Length > MaxBodyBytes ? null : new SignedEnvelope(bytes, Convert.FromBase64String(sig));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Signs a fresh envelope with the given account key, over the
    /// label-prefixed exact bytes of a freshly serialised body.</summary>
    public static SignedEnvelope Create(ECDsa key, string label, JsonObject body)
    {
        // Serialised once and kept, so the stored body and the signed bytes cannot drift apart.
        byte[] bodyBytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        return new SignedEnvelope(bodyBytes,
            AccountSigning.Sign(key, label, bodyBytes));
    }
}
