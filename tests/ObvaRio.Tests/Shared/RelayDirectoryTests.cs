using ObvaRio.Shared;

namespace ObvaRio.Tests.Shared;

public class RelayDirectoryTests
{
    private static readonly ServerList.Entry[] Defaults = [new("main", "default.example"), new("backup", "spare.example")];

    [Fact]
    public void Candidates_PutTheListFirst_ThenTheManualAddress_ThenDefaults_WithoutRepeats()
    {
        using var op = Signing.Key();
        // Serial 2, backup listed before main, and the main address carries port 7700 and mixed
        // case.
        var saved = ServerList.Create(op, 2, 0, [new("backup", "list-b.example"), new("main", "List-A.example:7700")]).ToJson().ToJsonString();
        using var directory = new RelayDirectory(() => "list-a.example", () => saved, _ => { }, Signing.Public(op), Defaults);

        // Main comes before backup whatever the list order; the manual "list-a.example" is dropped
        // as a repeat of "List-A.example:7700", so repeats ignore case and port 7700.
        Assert.Equal(new[] { "List-A.example:7700", "list-b.example", "default.example", "spare.example" }, directory.Candidates());
        Assert.Equal("List-A.example:7700", directory.Current);
        Assert.Equal(2, directory.ListSerial);
        // "spare.example:7700" matches the default "spare.example", again treating 7700 as the
        // plain address.
        Assert.Equal("보조 서버", directory.SiteLabel("spare.example:7700"));
        Assert.Equal("중계 서버", directory.SiteLabel(null));
    }

    [Fact]
    public void WithoutAKey_TheSavedListIsIgnored_AndBadManualAddressesAreSkipped()
    {
        using var op = Signing.Key();
        var saved = ServerList.Create(op, 2, 0, [new("main", "list.example")]).ToJson().ToJsonString();
        // With an empty key the saved list cannot be verified and is ignored; "bad host" contains
        // a space and is skipped.
        using var directory = new RelayDirectory(() => "bad host", () => saved, _ => { }, [], Defaults);
        Assert.Equal(new[] { "default.example", "spare.example" }, directory.Candidates());
        Assert.Equal(0, directory.ListSerial);
    }

    [Fact]
    public void AcceptList_KeepsOnlyNewerListsSignedWithItsKey_AndSavesThem()
    {
        using var op = Signing.Key();
        using var other = Signing.Key();
        string? saved = null;
        using var directory = new RelayDirectory(() => null, () => null, s => saved = s, Signing.Public(op), Defaults);
        ServerList Unverified(System.Security.Cryptography.ECDsa key, long serial, string address) =>
            new(0, 0, [], ServerList.Create(key, serial, 0, [new("main", address)]));

        Assert.True(directory.AcceptList(Unverified(op, 3, "three.example")));
        Assert.Equal(3, ServerList.FromJson(saved!, Signing.Public(op))?.Serial);
        Assert.Equal("three.example", directory.Candidates()[0]);
        // An equal serial, a lower one, and a higher one under another key are all refused, and
        // the serial stays at 3.
        Assert.False(directory.AcceptList(Unverified(op, 3, "again.example")));
        Assert.False(directory.AcceptList(Unverified(op, 2, "older.example")));
        Assert.False(directory.AcceptList(Unverified(other, 9, "forged.example")));
        Assert.Equal(3, directory.ListSerial);
        Assert.True(directory.AcceptList(Unverified(op, 4, "four.example")));
        Assert.Equal("four.example", directory.Candidates()[0]);
    }
}
