using System.Text;
using ObvaRio.Shared;

namespace ObvaRio.Tests.Shared;

public class UpdateManifestTests
{
    /// <summary>
    /// A fixed clock keeps the freshness checks independent of the day the tests run.
    /// </summary>
    private static readonly DateTime Now = new(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Both dates are optional, and leaving them out gives a manifest without dates.
    /// </summary>
    private static UpdateManifest Manifest(DateTime? issued = null, DateTime? expires = null) =>
        new("client", "1.2.3", 1000, Signing.Hex(5), issued, expires);

    [Fact]
    public void SignedManifest_VerifiesAndDecodes_ButNotWhenTamperedOrWrongKey()
    {
        using var key = Signing.Key();
        var bytes = Manifest(Now, Now.AddDays(90)).Encode();
        var signature = UpdateManifest.Sign(key, bytes);
        Assert.True(UpdateManifest.Verify(Signing.Public(key), bytes, signature));
        Assert.Equal(new Version(1, 2, 3), UpdateManifest.Decode(bytes)?.ParsedVersion);

        var tampered = (byte[])bytes.Clone();
        // Flips one bit near the end of the encoded bytes.
        tampered[^2] ^= 1;
        Assert.False(UpdateManifest.Verify(Signing.Public(key), tampered, signature));
        using var other = Signing.Key();
        Assert.False(UpdateManifest.Verify(Signing.Public(other), bytes, signature));
        // An empty public key gives false instead of throwing.
        Assert.False(UpdateManifest.Verify([], bytes, signature));
        // A signature cut to 63 bytes is refused.
        Assert.False(UpdateManifest.Verify(Signing.Public(key), bytes, signature[..63]));
    }

    [Fact]
    public void Decode_RefusesWhatNoManifestMayHold()
    {
        byte[] Json(UpdateManifest m) => m.Encode();
        Assert.Null(UpdateManifest.Decode(Json(Manifest() with { Product = "other" })));
        Assert.Null(UpdateManifest.Decode(Json(Manifest() with { Version = "x" })));
        Assert.Null(UpdateManifest.Decode(Json(Manifest() with { Size = 0 })));
        Assert.Null(UpdateManifest.Decode(Json(Manifest() with { Sha256 = "zz" })));
        // An issue date without an expiry is refused.
        Assert.Null(UpdateManifest.Decode(Json(Manifest(issued: Now))));
        // An expiry equal to the issue date is refused.
        Assert.Null(UpdateManifest.Decode(Json(Manifest(Now, Now))));
        Assert.Null(UpdateManifest.Decode(Encoding.UTF8.GetBytes("{")));
        Assert.Null(UpdateManifest.Decode([]));
        // One byte over the size limit is refused even though the bytes are all zero.
        Assert.Null(UpdateManifest.Decode(new byte[UpdateManifest.MaxManifestBytes + 1]));
    }

    [Fact]
    public void CheckFreshness_ComparesWithNowAndTheNewestSeen()
    {
        var m = Manifest(Now, Now.AddDays(90));
        Assert.Equal(UpdateManifest.Freshness.Ok, m.CheckFreshness(Now.AddDays(1), Now));
        // The expiry instant itself already counts as expired.
        Assert.Equal(UpdateManifest.Freshness.Expired, m.CheckFreshness(Now.AddDays(90), null));
        // A manifest issued an hour before the newest one seen is Older, even while it is still
        // inside its validity.
        Assert.Equal(UpdateManifest.Freshness.Older, m.CheckFreshness(Now.AddDays(1), Now.AddHours(1)));
        // A clock 25 hours behind the issue date makes the manifest Future.
        Assert.Equal(UpdateManifest.Freshness.Future, m.CheckFreshness(Now.AddHours(-25), null));
        Assert.Equal(UpdateManifest.Freshness.Ok, Manifest().CheckFreshness(Now, null));
        // An undated manifest passes until a dated one has been seen. After that it counts as
        // OldFormat.
        Assert.Equal(UpdateManifest.Freshness.OldFormat, Manifest().CheckFreshness(Now, Now));
    }
}
