using System.Security.Cryptography;
using ObvaRio.Client.Support;
using ObvaRio.Shared;
using ObvaRio.Tests.Shared;

namespace ObvaRio.Tests.Support;

public class FixedTests
{
    private static readonly TimeSpan Wait = SessionFixture.Wait;

    /// <summary>A fixed host whose key store is a folder of the test's (no DPAPI here).</summary>
    private static FixedHost Fixed(SessionFixture fx)
    {
        // The two pass-through functions stand in for protecting and unprotecting the stored key.
        var host = new FixedHost(fx.Host, Path.Combine(fx.Root, "fixed"), data => data, data => data);
        // Sessions the fixed host starts join Live so the counts here see them and Dispose closes
        // them. The lock is there because they start on other threads.
        host.SessionStarted += session => { lock (fx.Host.Live) fx.Host.Live.Add(session); };
        return host;
    }

    /// <summary>Calls until a standby answers: between two calls the PC opens its next standby.</summary>
    private static async Task Call(SessionFixture fx, byte[] id)
    {
        // Makes up to 100 tries 100 ms apart, about 10 seconds. It never fails by itself; the
        // NextSessionAsync that follows does.
        for (var i = 0; i < 100 && await fx.Admin.CallAsync(id) != RelayRendezvous.StatusOk; i++) await Task.Delay(100);
    }

    private static Task<string?> Register(FixedHost host, SessionFixture fx) =>
        host.RegisterAsync("127.0.0.1", fx.Relay!.Port, fx.Admin.SecurityCode, fx.Admin.AccessKey, "카운터", "매장", default);

    [Fact]
    public async Task ARegisteredPc_StandsBy_TakesTwoCallsAtOnce_AndOnceUnregisteredNoCallReachesIt()
    {
        using var fx = new SessionFixture(viaRelay: true);
        using var host = Fixed(fx);
        await Register(host, fx);
        Assert.Equal(new FixedRegistration("카운터", "매장"), host.Registration);
        // Registration itself shows up as a session that is not a device.
        Assert.False((await fx.Admin.NextSessionAsync(Wait)).Hello.IsDevice);
        await SessionFixture.Until(() => host.FixedOnline);

        // The only registered device, listed as hex.
        var id = Convert.FromHexString(fx.Admin.Devices.Single());
        await Call(fx, id);
        var first = await fx.Admin.NextSessionAsync(Wait);
        Assert.Equal(id, first.Hello.DeviceId);
        // The second call comes while the first session is still connected.
        await Call(fx, id);
        var second = await fx.Admin.NextSessionAsync(Wait);
        await SessionFixture.Until(() => fx.Host.Live.Count(s => s.IsDevice && s.State == SessionState.Connected) == 2);
        Assert.True(host.IsConnected);

        // The message loop runs: a clear reaches the overlay, and a bye ends just that session.
        await second.SendAsync(MessageType.DrawClear);
        await SessionFixture.Until(() => fx.Host.Drawing.Any(d => ((SupportSession)d.Owner).IsDevice));
        await second.ByeAsync();
        await SessionFixture.Until(() => fx.Host.Live.Count(s => s.IsDevice && s.State == SessionState.Connected) == 1);

        // The program starting again stands by from what it saved.
        using (var restarted = Fixed(fx))
        {
            // A new FixedHost on the same folder reads back the saved registration.
            Assert.Equal("카운터", restarted.Registration?.Name);
        }

        host.Unregister();
        Assert.Null(host.Registration);
        Assert.False(host.FixedOnline);
        // Once unregistered, the relay no longer has a host for that id.
        Assert.Equal(RelayRendezvous.StatusNoHost, await fx.Admin.CallAsync(id));
        // Unregistering also deletes what was saved.
        Assert.Null(Fixed(fx).Registration);
    }

    [Fact]
    public async Task ACounselorsDeviceRemove_Unregisters()
    {
        using var fx = new SessionFixture(viaRelay: true);
        using var host = Fixed(fx);
        await Register(host, fx);
        await fx.Admin.NextSessionAsync(Wait);
        await SessionFixture.Until(() => host.FixedOnline);
        await Call(fx, Convert.FromHexString(fx.Admin.Devices.Single()));
        await (await fx.Admin.NextSessionAsync(Wait)).SendAsync(MessageType.DeviceRemove);
        await SessionFixture.Until(() => host.Registration is null);
    }

    [Fact]
    public async Task ATicketSignedByAnotherKey_IsRefused()
    {
        using var fx = new SessionFixture(viaRelay: true);
        using var other = Signing.Key();
        // The admin now signs tickets with a key the PC does not expect.
        fx.Admin.TicketKey = other;
        using var host = Fixed(fx);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Register(host, fx));
        Assert.Null(host.Registration);
        // A refused registration saves nothing at all.
        Assert.False(Directory.Exists(Path.Combine(fx.Root, "fixed")));
    }
}
