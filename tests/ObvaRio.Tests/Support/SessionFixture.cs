using ObvaRio.Admin;
using ObvaRio.Client.Support;
using ObvaRio.Tests.Relay;

namespace ObvaRio.Tests.Support;

/// <summary>The customer's answers to the security-code question, recorded.</summary>
internal sealed class FakeHost : ISessionHost
{
    public bool Answer = true;
    public List<bool> Asked = [];

    public Task<bool> ConfirmAdminAsync(byte[] certificateHash, bool changed)
    {
        lock (Asked) Asked.Add(changed);
        return Task.FromResult(Answer);
    }
}

/// <summary>An admin stand-in (and a relay when asked) with a fresh data folder and trust file.</summary>
internal sealed class SessionFixture : IDisposable
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("session");

    public SessionFixture(bool viaRelay = false, int maxVersion = ObvaRio.Shared.Protocol.Version)
    {
        Admin = new AdminServer(Path.Combine(_dir.FullName, "admin"), agentNumber: 7, maxVersion);
        Trust = new AdminTrustStore(Path.Combine(_dir.FullName, "trusted.json"));
        if (viaRelay)
        {
            Relay = new RelayStandIn();
            Assert.True(Admin.HostInRelayAsync("127.0.0.1", Relay.Port).GetAwaiter().GetResult());
        }
        else
        {
            Admin.ListenDirect(0);
        }
    }

    public AdminServer Admin { get; }
    public RelayStandIn? Relay { get; }
    public AdminTrustStore Trust { get; }
    public FakeHost Host { get; } = new();

    public SessionTarget Target(string? key = null, string? securityCode = null) => Relay is null
        ? new SessionTarget("127.0.0.1", Admin.Port, null, key ?? Admin.AccessKey)
        : new SessionTarget("127.0.0.1", Relay.Port, Admin.Room, key ?? Admin.AccessKey, securityCode ?? Admin.SecurityCode);

    public SupportSession Session(SessionTarget? target = null) => new(target ?? Target(), Host, Trust);

    public void Dispose()
    {
        Admin.Dispose();
        Relay?.Dispose();
        try { _dir.Delete(true); } catch (IOException) { }
    }
}
