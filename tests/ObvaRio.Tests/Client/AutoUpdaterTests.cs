using System.IO.Compression;
using System.Security.Cryptography;
using ObvaRio.Common;
using ObvaRio.Shared;
using ObvaRio.Tests.Relay;
using ObvaRio.Tests.Shared;

namespace ObvaRio.Tests.Client;

public sealed class AutoUpdaterTests : IDisposable
{
    private readonly RelayStandIn _relay = new();
    private readonly ECDsa _key = Signing.Key();
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("update");
    private string Downloads => Path.Combine(_root.FullName, "updates", "client");
    private string ProgramDir => Path.Combine(_root.FullName, "program");

    /// <summary>
    /// Builds a zip with a single ObvaRio.exe entry. leaveOpen keeps the MemoryStream usable after
    /// the archive is disposed, and disposing it writes the zip's central directory. ToArray must
    /// therefore come after the using blocks, or the bytes are not a complete zip.
    /// </summary>
    private static byte[] Package(string exeText)
    {
        var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(zip.CreateEntry("ObvaRio.exe").Open()))
            writer.Write(exeText);
        return stream.ToArray();
    }

    /// <summary>
    /// canInstall and viaService choose the install path. With viaService, the package path is
    /// handed to it and any text it returns is reported as a refusal at the next start.
    /// </summary>
    private AutoUpdater Updater(bool canInstall = false, Func<string, string>? viaService = null) =>
        new("client", () => _relay.Address, () => canInstall, Signing.Public(_key), Downloads, ProgramDir, viaService);

    [Fact]
    public async Task AnUpdate_IsStagedVerified_ThenInstalledBeforeTheWindows_AndReportedAtTheNextStart()
    {
        Directory.CreateDirectory(ProgramDir);
        File.WriteAllText(Path.Combine(ProgramDir, "ObvaRio.exe"), "old");
        UpdateDownloadTests.Publish(_relay, _key, Package("new"));

        using (var updater = Updater())
        {
            Assert.True(await updater.CheckAsync(default));
            // The package and its signature are staged in the downloads folder while the program
            // folder still holds the old file.
            Assert.True(File.Exists(Path.Combine(Downloads, "client-9.0.0.zip")));
            Assert.True(File.Exists(Path.Combine(Downloads, "client-9.0.0.sig")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(ProgramDir, "ObvaRio.exe")));
            var installed = false;
            updater.Installed += () => installed = true;
            Assert.True(updater.InstallPendingNow());
            Assert.True(installed);
        }
        Assert.Equal("new", File.ReadAllText(Path.Combine(ProgramDir, "ObvaRio.exe")));
        // The replaced file is kept beside the new one with a .old suffix until the next start.
        Assert.Equal("old", File.ReadAllText(Path.Combine(ProgramDir, "ObvaRio.exe.old")));
        Assert.Empty(Directory.GetFiles(Downloads, "client-*"));

        using var next = Updater();
        // A .old backup still present at startup is reported as a failed start of the new version.
        // OnStartup then deletes it, so a second call reports nothing.
        Assert.Equal("업데이트를 설치했지만 새 버전으로 시작하지 못했습니다.", next.OnStartup());
        Assert.False(File.Exists(Path.Combine(ProgramDir, "ObvaRio.exe.old")));
        Assert.Null(next.OnStartup());
    }

    [Fact]
    public async Task ThroughTheService_TheServiceGetsThePackagePath_AndItsRefusalIsReported()
    {
        UpdateDownloadTests.Publish(_relay, _key, Package("new"));
        string? handed = null;
        using (var updater = Updater(canInstall: true, viaService: path => { handed = path; return "서명이 맞지 않습니다"; }))
            Assert.True(await updater.CheckAsync(default));
        Assert.Equal(Path.Combine(Downloads, "client-9.0.0.zip"), handed);
        using var next = Updater();
        Assert.Equal("업데이트를 설치하지 못했습니다: 서명이 맞지 않습니다", next.OnStartup());
    }

    [Fact]
    public async Task WrongSignature_ExpiredManifest_AndWrongHash_AreRefused()
    {
        using var other = Signing.Key();
        UpdateDownloadTests.Publish(_relay, other, Package("new"));
        using (var updater = Updater(canInstall: true)) Assert.False(await updater.CheckAsync(default));

        // A manifest issued 100 days ago counts as expired even though its signature is good.
        UpdateDownloadTests.Publish(_relay, _key, Package("new"), issued: DateTime.UtcNow.AddDays(-100));
        using (var updater = Updater(canInstall: true)) Assert.False(await updater.CheckAsync(default));

        UpdateDownloadTests.Publish(_relay, _key, Package("new"));
        var tampered = Package("new");
        // Flipping one bit near the end changes the package hash, but the published manifest and
        // its signature stay as they were.
        tampered[^30] ^= 1;
        File.WriteAllBytes(Path.Combine(_relay.Data.UpdatesDir, "client.zip"), tampered);
        using (var updater = Updater(canInstall: true)) Assert.False(await updater.CheckAsync(default));
        // None of the three refusals leaves a staged file or creates the program folder.
        Assert.Empty(Directory.GetFiles(Downloads, "client-*"));
        Assert.False(Directory.Exists(ProgramDir));
    }

    [Fact]
    public void ReplaceFiles_RollsBackWhenAFileCannotBePlaced_AndDeleteBackupsClearsOldFiles()
    {
        var source = Directory.CreateDirectory(Path.Combine(_root.FullName, "source")).FullName;
        var target = Directory.CreateDirectory(Path.Combine(_root.FullName, "target")).FullName;
        File.WriteAllText(Path.Combine(source, "a.txt"), "new a");
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "new b");
        File.WriteAllText(Path.Combine(target, "a.txt"), "old a");
        // A file named sub blocks creating the sub folder, so placing b.txt fails after a.txt has
        // been handled.
        File.WriteAllText(Path.Combine(target, "sub"), "a file where a folder must go");

        Assert.ThrowsAny<IOException>(() => AutoUpdater.ReplaceFiles(source, target));
        Assert.Equal("old a", File.ReadAllText(Path.Combine(target, "a.txt")));
        // Rolling back restores a.txt and also removes its .old backup.
        Assert.False(File.Exists(Path.Combine(target, "a.txt.old")));

        File.Delete(Path.Combine(target, "sub"));
        AutoUpdater.ReplaceFiles(source, target);
        Assert.Equal("new b", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
        AutoUpdater.DeleteBackups(target);
        // DeleteBackups removes the a.txt.old left by the successful run, leaving only a.txt.
        Assert.Equal(new[] { "a.txt" }, Directory.GetFiles(target).Select(Path.GetFileName));
    }

    public void Dispose()
    {
        _relay.Dispose();
        _key.Dispose();
        _root.Delete(true);
    }
}
