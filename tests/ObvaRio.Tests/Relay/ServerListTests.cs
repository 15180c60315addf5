using ObvaRio.Shared;

namespace ObvaRio.Tests.Relay;

public class ServerListFetchTests
{
    [Fact]
    public async Task ProbeAsync_SkipsDeadAndStandbyRelays_AndLearnsTheList()
    {
        using var active = new RelayStandIn();
        using var standby = new RelayStandIn(standby: true);
        string? saved = null;
        // The closed port and the standby relay come first, so the probe has to pass over both
        // before it reaches the active relay; the null getters mean no manual address and no saved
        // list.
        using var directory = new RelayDirectory(() => null, () => null, s => saved = s, active.OperatorPublic,
            [new("main", $"127.0.0.1:{RelayStandIn.ClosedPort()}"), new("main", standby.Address), new("backup", active.Address)]);
        string? changed = null;
        directory.CurrentChanged += a => changed = a;

        Assert.Equal(active.Address, await directory.ProbeAsync());
        Assert.Equal(active.Address, changed);
        // The probe also takes the active relay's signed list, serial 1 here, saves it and puts
        // its address first.
        Assert.Equal(1, directory.ListSerial);
        Assert.Equal(active.Address, directory.Candidates()[0]);
        Assert.Equal(1, ServerList.FromJson(saved!, active.OperatorPublic)?.Serial);
        Assert.Equal(ServerList.ProbeResult.Standby, (await ServerList.FetchAsync(standby.Address, TimeSpan.FromSeconds(5), default)).Result);
    }
}
