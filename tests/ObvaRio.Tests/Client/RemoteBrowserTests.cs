using ObvaRio.Client.Network;

namespace ObvaRio.Tests.Client;

public class RemoteBrowserTests
{
    [Fact]
    public void List_PutsFoldersBeforeFiles_WithSizes()
    {
        var dir = Directory.CreateTempSubdirectory("browse");
        try
        {
            File.WriteAllBytes(Path.Combine(dir.FullName, "a.txt"), new byte[12]);
            Directory.CreateDirectory(Path.Combine(dir.FullName, "z-folder"));
            var response = RemoteBrowser.List(dir.FullName);
            Assert.Equal("", response.Error);
            Assert.False(response.IsDriveList);
            Assert.Equal(new[] { ("z-folder", true, 0L), ("a.txt", false, 12L) }, response.Entries.Select(e => (e.Name, e.IsDirectory, e.Size)));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void List_StopsAt4000Entries_AndSaysSo()
    {
        var dir = Directory.CreateTempSubdirectory("browse");
        try
        {
            for (var i = 0; i < 4001; i++) File.WriteAllBytes(Path.Combine(dir.FullName, $"f{i}"), []);
            var response = RemoteBrowser.List(dir.FullName);
            Assert.True(response.Truncated);
            Assert.Equal(4000, response.Entries.Count);
            Assert.True(response.Encode().Length <= ObvaRio.Shared.Protocol.MaxBrowsePayload);
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void List_OfAMissingFolder_GivesTheKoreanError_AndAnEmptyPathGivesTheDriveList()
    {
        var response = RemoteBrowser.List(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        Assert.Equal("폴더를 찾을 수 없습니다.", response.Error);
        Assert.Empty(response.Entries);
        var drives = RemoteBrowser.List("");
        Assert.True(drives.IsDriveList);
        Assert.Contains(drives.Entries, e => e.IsDirectory && e.Name == "/");
    }
}
