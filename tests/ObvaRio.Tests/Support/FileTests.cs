using System.Security.Cryptography;
using ObvaRio.Admin;
using ObvaRio.Shared;

namespace ObvaRio.Tests.Support;

public class FileTests
{
    private static readonly TimeSpan Wait = SessionFixture.Wait;

    private static async Task<AdminSession> Connect(SessionFixture fx)
    {
        await fx.Session().ConnectAsync();
        return await fx.Admin.NextSessionAsync(Wait);
    }

    /// <summary>Offers a file as the admin would, byte by byte; returns whether it was accepted and verified.</summary>
    private static async Task<(bool Accepted, bool Verified)> Offer(AdminSession admin, uint id, string name, byte[] data, byte[]? sha = null)
    {
        await admin.SendAsync(MessageType.FileOffer, new FileOfferMessage(id, data.Length, name).Encode());
        // A refused offer ends here, and no chunk is sent.
        if (!FileFlagMessage.Decode(await admin.ExpectAsync(MessageType.FileAccept, Wait)).Flag) return (false, false);
        // The whole payload goes in one chunk.
        await admin.SendAsync(MessageType.FileChunk, new FileChunkMessage(id, data).Encode());
        // By default this is the real digest of the data. Callers pass a different hash to force a
        // failed check.
        await admin.SendAsync(MessageType.FileEnd, new FileEndMessage(id, sha ?? SHA256.HashData(data)).Encode());
        return (true, FileFlagMessage.Decode(await admin.ExpectAsync(MessageType.FileResult, Wait)).Flag);
    }

    [Fact]
    public async Task OfferedFiles_AreVerified_GetSafeNamesThatDoNotCollide_AndABadHashLeavesNothing()
    {
        using var fx = new SessionFixture();
        var admin = await Connect(fx);
        Assert.Equal((true, true), await Offer(admin, 1, "report.txt", [1, 2, 3]));
        // The same name a second time is saved as "report (1).txt" instead of overwriting.
        Assert.Equal((true, true), await Offer(admin, 2, "report.txt", [4, 5]));
        // Directory parts are stripped and the colon becomes an underscore, which leaves
        // "a_b.txt".
        Assert.Equal((true, true), await Offer(admin, 3, @"..\..\Windows\a:b.txt", [6]));
        // A 32-byte hash that does not match the data means the offer is accepted but fails
        // verification.
        Assert.Equal((true, false), await Offer(admin, 4, "bad.bin", [7, 8], sha: new byte[32]));
        Assert.Equal((true, true), await Offer(admin, 5, "setup.exe", [9]));

        var folder = fx.Host.ReceiveFolder;
        // bad.bin is absent, so a failed check leaves no file behind.
        Assert.Equal(new[] { "a_b.txt", "report (1).txt", "report.txt", "setup.exe" }, Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(folder, "report.txt")));
        Assert.Equal([4, 5], File.ReadAllBytes(Path.Combine(folder, "report (1).txt")));
        // Only setup.exe is flagged as executable, and it is still received.
        Assert.Equal([false, false, false, false, true], fx.Host.Offers.Select(o => o.LooksExecutable));
        Assert.Contains(fx.Host.Tracked, t => t.FileName == "bad.bin" && t.State == TransferState.Failed);
    }

    [Fact]
    public async Task ARefusedOffer_IsAnsweredNo()
    {
        using var fx = new SessionFixture();
        fx.Host.AcceptFiles = false;
        var admin = await Connect(fx);
        Assert.Equal((false, false), await Offer(admin, 1, "x.txt", [1]));
        // Polling is needed because the rejected state may be recorded after the "no" has already
        // reached the admin.
        await SessionFixture.Until(() => fx.Host.Tracked.Any(t => t.State == TransferState.Rejected));
        Assert.Empty(Directory.GetFileSystemEntries(fx.Host.ReceiveFolder));
    }

    [Fact]
    public async Task ACancel_FromEitherSide_StopsTheTransfer_AndRemovesTheTemporaryFile()
    {
        using var fx = new SessionFixture();
        var admin = await Connect(fx);
        // The offer claims 10 bytes but only 4 are sent, so the cancel hits an unfinished
        // transfer.
        await admin.SendAsync(MessageType.FileOffer, new FileOfferMessage(1, 10, "a.bin").Encode());
        await admin.ExpectAsync(MessageType.FileAccept, Wait);
        await admin.SendAsync(MessageType.FileChunk, new FileChunkMessage(1, new byte[4]).Encode());
        await admin.SendAsync(MessageType.FileCancel, new FileFlagMessage(1, false).Encode());
        await SessionFixture.Until(() => fx.Host.Tracked.Any(t => t.Id == 1 && t.State == TransferState.Cancelled));

        await admin.SendAsync(MessageType.FileOffer, new FileOfferMessage(2, 10, "b.bin").Encode());
        await admin.ExpectAsync(MessageType.FileAccept, Wait);
        await admin.SendAsync(MessageType.FileChunk, new FileChunkMessage(2, new byte[4]).Encode());
        // Waits until the 4 bytes are counted, so the customer-side cancel hits a transfer in
        // progress.
        await SessionFixture.Until(() => fx.Host.Tracked.Any(t => t.Id == 2 && t.Transferred == 4));
        var customer = fx.Host.Live[0].Files;
        customer.Cancel(customer.Transfers.Single(t => t.Id == 2));
        // The customer's cancel reaches the admin under the transfer's own id.
        Assert.Equal(2u, FileFlagMessage.Decode(await admin.ExpectAsync(MessageType.FileCancel, Wait)).Id);
        // Neither cancelled transfer leaves a temporary file.
        Assert.Empty(Directory.GetFileSystemEntries(fx.Host.ReceiveFolder));
    }

    [Fact]
    public async Task TheCounselor_BrowsesAFolderAndTheDrives_AndPullsAFile()
    {
        using var fx = new SessionFixture();
        var admin = await Connect(fx);
        var folder = Directory.CreateDirectory(Path.Combine(fx.Root, "shared")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "note.txt"), [1, 2, 3, 4]);
        Directory.CreateDirectory(Path.Combine(folder, "sub"));

        await admin.SendAsync(MessageType.BrowseRequest, new BrowseRequestMessage(folder).Encode());
        var listing = BrowseResponseMessage.Decode(await admin.ExpectAsync(MessageType.BrowseResponse, Wait));
        // Folders are listed before files and report size 0.
        Assert.Equal([new("sub", true, 0), new("note.txt", false, 4)], listing.Entries);
        // An empty path asks for the drive list instead of a folder.
        await admin.SendAsync(MessageType.BrowseRequest, new BrowseRequestMessage("").Encode());
        Assert.True(BrowseResponseMessage.Decode(await admin.ExpectAsync(MessageType.BrowseResponse, Wait)).IsDriveList);

        await admin.SendAsync(MessageType.PullRequest, new PullRequestMessage(Path.Combine(folder, "note.txt")).Encode());
        // Pulled files land in the admin's data folder under "received".
        var pulled = Path.Combine(fx.Admin.DataDir, "received", "note.txt");
        await SessionFixture.Until(() => File.Exists(pulled));
        Assert.Equal([1, 2, 3, 4], File.ReadAllBytes(pulled));
        // Pulling a folder is answered with an error in a browse response, not with a transfer.
        await admin.SendAsync(MessageType.PullRequest, new PullRequestMessage(folder).Encode());
        Assert.Equal("파일이 아닙니다.", BrowseResponseMessage.Decode(await admin.ExpectAsync(MessageType.BrowseResponse, Wait)).Error);
    }

    [Fact]
    public async Task AfterTheCounselorSendsAFile_TheCustomerSendsOne_AndAPullArrives()
    {
        using var fx = new SessionFixture();
        var admin = await Connect(fx);
        // Both sides number their own transfers alike; the ids meet and must not be taken for each other.
        var offered = RandomNumberGenerator.GetBytes(1000);
        File.WriteAllBytes(Path.Combine(fx.Root, "offer.bin"), offered);
        // The admin sends first. Then the customer sends, and then the admin pulls, all over the
        // same session.
        Assert.Equal(TransferState.Completed, (await admin.Files.SendAsync(Path.Combine(fx.Root, "offer.bin"))).State);
        Assert.Equal(offered, File.ReadAllBytes(Path.Combine(fx.Host.ReceiveFolder, "offer.bin")));

        var path = Path.Combine(fx.Root, "screenshot.png");
        // This file is much larger than the earlier ones.
        var data = RandomNumberGenerator.GetBytes(150_000);
        File.WriteAllBytes(path, data);
        var sent = await fx.Host.Live[0].Files.SendAsync(path);
        Assert.Equal(TransferState.Completed, sent.State);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(fx.Admin.DataDir, "received", "screenshot.png")));

        var pulled = RandomNumberGenerator.GetBytes(500);
        File.WriteAllBytes(Path.Combine(fx.Root, "pull-me.bin"), pulled);
        await admin.SendAsync(MessageType.PullRequest, new PullRequestMessage(Path.Combine(fx.Root, "pull-me.bin")).Encode());
        var received = Path.Combine(fx.Admin.DataDir, "received", "pull-me.bin");
        await SessionFixture.Until(() => File.Exists(received));
        Assert.Equal(pulled, File.ReadAllBytes(received));
    }
}
