using ObvaRio.Client;
using ObvaRio.Client.Network;
using ObvaRio.Common;
using ObvaRio.Common.UI;
using ObvaRio.Shared;
using ObvaRio.Tests.Shared;

namespace ObvaRio.Tests.Client;

/// <summary>The settings file is the real one under LocalAppData; each test puts back what was there.</summary>
[Collection("LocalAppData")]
public sealed class ClientSettingsTests : IDisposable
{
    /// <summary>
    /// The collection attribute keeps tests that touch this real file from running in parallel.
    /// </summary>
    private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvaRio");
    private static readonly string FilePath = Path.Combine(Dir, "client_settings.json");
    /// <summary>
    /// Captured when xUnit constructs the class, which it does once per test, so Dispose restores
    /// what was there before each test.
    /// </summary>
    private readonly string? _saved = File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;

    [Fact]
    public void ALegacyPlainRelayAddress_IsMigrated_AndNotWrittenBackInPlainText()
    {
        Directory.CreateDirectory(Dir);
        // The spaces around the relay address check that it is trimmed during migration.
        File.WriteAllText(FilePath, """{"RelayAddress":" relay.example:7701 ","DirectAddress":"10.0.0.5","UseRelay":true}""");
        var settings = ClientSettings.Load();
        Assert.Equal("relay.example:7701", settings.RelayAddress);
        Assert.Equal("relay.example:7701", settings.Address);
        Assert.Equal("relay.example:7701", ClientSettings.LastRelayAddress);
        // Sealed on Windows; where DPAPI is missing the address is dropped, never kept plain.
        Assert.Equal(!OperatingSystem.IsWindows(), settings.ProtectFailed);
        Assert.DoesNotContain("relay.example", File.ReadAllText(FilePath));
        Assert.Equal("10.0.0.5", ClientSettings.Load().DirectAddress);
    }

    [Fact]
    public void AnUnreadableProtectedAddress_IsKeptOnSave_UntilANewAddressReplacesIt()
    {
        // A sealed relay address that cannot be opened here. Being already sealed, it needs no
        // migration.
        var settings = ClientSettings.FromJson("""{"RelayProtected":"c2VhbGVk","SecurityCode":"ABCD"}""", out var migrate);
        Assert.False(migrate);
        Assert.True(settings.RelayUnreadable);
        Assert.Equal("", settings.RelayAddress);
        // The unreadable seal is written back unchanged, so saving does not lose the address.
        Assert.Contains("\"RelayProtected\":\"c2VhbGVk\"", settings.ToJson());
        Assert.False(settings.ProtectFailed);

        settings.RelayAddress = "new.example";
        Assert.DoesNotContain("c2VhbGVk", settings.ToJson());
    }

    [Fact]
    public void Save_ThenLoad_KeepsTheFields_AndNoFileMeansDefaults()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
        // With no settings file, UseRelay falls back to BuildDefaults.HasServers.
        Assert.Equal(BuildDefaults.HasServers, ClientSettings.Load().UseRelay);
        var settings = new ClientSettings { DirectAddress = "192.168.0.10:7800", SecurityCode = "AAAA", ElevationOffered = true };
        settings.NoteRelayCredential(50);
        // A lower value after 50 is ignored, so the loaded RelayCredentialIssued is still 50.
        settings.NoteRelayCredential(40);
        settings.Save();
        var loaded = ClientSettings.Load();
        Assert.Equal(("192.168.0.10:7800", "AAAA", true, 50L), (loaded.DirectAddress, loaded.SecurityCode, loaded.ElevationOffered, loaded.RelayCredentialIssued));
    }

    /// <summary>
    /// A missing port gives 7700. Port 0 and a host containing a space are refused, yet the host
    /// part is still returned.
    /// </summary>
    [Theory]
    [InlineData("10.0.0.5", true, "10.0.0.5", 7700)]
    [InlineData(" relay.example:7701 ", true, "relay.example", 7701)]
    [InlineData("relay.example:0", false, "relay.example", 0)]
    [InlineData("bad host", false, "bad host", 7700)]
    [InlineData("", false, "", 7700)]
    public void TryParseAddress_TakesHostAndPort(string text, bool ok, string host, int port)
    {
        Assert.Equal(ok, ClientSettings.TryParseAddress(text, out var h, out var p));
        Assert.Equal((host, port), (h, p));
    }

    [Fact]
    public void RestartEndpoint_ReadsTheOldPlainForm_AndRefusesABadPortOrAnUnreadableSeal()
    {
        Assert.True(RestartResume.TryReadEndpoint(new RestartResume.Stored { Host = "relay.example", Port = 7701 }, out var host, out var port));
        Assert.Equal(("relay.example", 7701), (host, port));
        // A missing port is refused, and so is 70000, which is above 65535.
        Assert.False(RestartResume.TryReadEndpoint(new RestartResume.Stored { Host = "relay.example" }, out _, out _));
        Assert.False(RestartResume.TryReadEndpoint(new RestartResume.Stored { Host = "relay.example", Port = 70000 }, out _, out _));
        // A sealed endpoint wins over plain fields, and one that does not open is refused.
        Assert.False(RestartResume.TryReadEndpoint(new RestartResume.Stored { RelayProtected = "c2VhbGVk", Host = "relay.example", Port = 7701 }, out _, out _));
    }

    [Fact]
    public void SettingsPins_FollowTheDay_AndTheEditSuffix()
    {
        // 23:59 is used so that one minute later falls on the next day and the same pin no longer
        // passes.
        var day = new DateTime(2026, 3, 9, 23, 59, 0);
        Assert.Equal("09032026", SettingsPinRule.DayPin(day));
        Assert.True(SettingsPinRule.Check("09032026", "", day));
        // The edit pin is the day pin followed by EditSuffix; the bare day pin does not pass where
        // the suffix is expected.
        Assert.True(SettingsPinRule.Check("090320261", SettingsPinRule.EditSuffix, day));
        Assert.False(SettingsPinRule.Check("09032026", SettingsPinRule.EditSuffix, day));
        Assert.False(SettingsPinRule.Check("09032026", "", day.AddMinutes(1)));
    }

    [Fact]
    public void RelayHub_SavesALearnedList_AndTheNextDirectoryLoadsIt()
    {
        using var op = Signing.Key();
        // A unique file name keeps runs apart, and the file is deleted in finally even if an
        // assertion fails.
        var name = $"servers_test_{Guid.NewGuid():N}.dat";
        try
        {
            using (var hub = RelayHub.Create(name, () => null, Signing.Public(op)))
                Assert.True(hub.AcceptList(new ServerList(0, 0, [], ServerList.Create(op, 7, 0, [new("main", "saved.example")]))));
            using var again = RelayHub.Create(name, () => null, Signing.Public(op));
            Assert.Equal(7, again.ListSerial);
            Assert.Equal("saved.example", again.Candidates()[0]);
        }
        finally { File.Delete(Path.Combine(Dir, name)); }
    }

    public void Dispose()
    {
        if (_saved is null) File.Delete(FilePath);
        else File.WriteAllText(FilePath, _saved);
    }
}
