using System.Security.Cryptography;
using ObvaRio.Shared;
using ObvaRio.Tests.Shared;

namespace ObvaRio.Tests.Relay;

public class UpdateDownloadTests
{
    /// <summary>Puts a signed client package on the relay; returns the manifest.</summary>
    internal static UpdateManifest Publish(RelayStandIn relay, ECDsa key, byte[] package, string version = "9.0.0",
        DateTime? issued = null)
    {
        var at = issued ?? DateTime.UtcNow;
        // Valid from the issue time for 90 days; the hash is lower-case hex of SHA-256 over the
        // package bytes.
        var manifest = new UpdateManifest("client", version, package.Length,
            Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant(), at, at.AddDays(90));
        var bytes = manifest.Encode();
        var path = Path.Combine(relay.Data.UpdatesDir, "client");
        File.WriteAllBytes(path + ".json", bytes);
        // The signature is made over the exact bytes written to .json, not over a second encoding.
        File.WriteAllBytes(path + ".sig", UpdateManifest.Sign(key, bytes));
        File.WriteAllBytes(path + ".zip", package);
        return manifest;
    }

    [Fact]
    public async Task Manifest_IsFetchedAndVerified_AndThePackageResumesFromAPartialFile()
    {
        using var relay = new RelayStandIn();
        using var key = Signing.Key();
        var package = RandomNumberGenerator.GetBytes(200_000);
        Publish(relay, key, package);

        var (bytes, signature) = (await UpdateDownloader.FetchManifestAsync("127.0.0.1", relay.Port, "client", default))!.Value;
        Assert.True(UpdateManifest.Verify(Signing.Public(key), bytes, signature));
        var manifest = UpdateManifest.Decode(bytes)!;
        // Only "client" was published, so another name yields null rather than an exception.
        Assert.Null(await UpdateDownloader.FetchManifestAsync("127.0.0.1", relay.Port, "admin", default));

        var path = Path.GetTempFileName();
        try
        {
            // The first 70,000 of 200,000 bytes are already present, so the download must resume
            // at offset 70,000 and append the other 130,000.
            File.WriteAllBytes(path, package[..70_000]);
            long last = 0;
            await UpdateDownloader.DownloadAsync("127.0.0.1", relay.Port, "client", path, manifest.Size, p => last = p, default);
            // Progress reports the whole file length, the resumed prefix included.
            Assert.Equal(package.Length, last);
            Assert.Equal(package, File.ReadAllBytes(path));
            Assert.Equal(manifest.Sha256, await UpdateDownloader.HashFileAsync(path, default));
            // Asking for one byte more than the relay holds must fail with ProtocolException.
            await Assert.ThrowsAsync<ProtocolException>(() =>
                UpdateDownloader.DownloadAsync("127.0.0.1", relay.Port, "client", path + ".x", manifest.Size + 1, null, default));
        }
        finally { File.Delete(path); File.Delete(path + ".x"); }
    }
}
