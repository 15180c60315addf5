using ObvaRio.Client.Network;

namespace ObvaRio.Tests.Client;

public class RemoteBrowserTests
{
    [Fact]
    public void List_StopsAt4000Entries_AndSaysSo()
    {
        var dir = Directory.CreateTempSubdirectory("browse");
        try
        {
            // 4001 files is one more than the cap, so the listing must report truncation.
            for (var i = 0; i < 4001; i++) File.WriteAllBytes(Path.Combine(dir.FullName, $"f{i}"), []);
            var response = RemoteBrowser.List(dir.FullName);
            Assert.True(response.Truncated);
            Assert.Equal(4000, response.Entries.Count);
            // The capped listing must still fit in one browse payload.
            Assert.True(response.Encode().Length <= ObvaRio.Shared.Protocol.MaxBrowsePayload);
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void List_OfAMissingFolder_GivesTheKoreanError()
    {
        var response = RemoteBrowser.List(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        Assert.Equal("폴더를 찾을 수 없습니다.", response.Error);
        Assert.Empty(response.Entries);
    }
}
