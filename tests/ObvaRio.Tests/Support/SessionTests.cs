using ObvaRio.Client;
using ObvaRio.Client.Support;
using ObvaRio.Shared;

namespace ObvaRio.Tests.Support;

public class SessionTests
{
    [Fact]
    public async Task Direct_TheRightKeyReachesTheMessageLoop_AndOnlyTheFirstConnectionAsks()
    {
        using var fx = new SessionFixture();
        // The session is disposed at the end of this block, so the prompt record is checked only
        // after the first connection is fully closed.
        await using (var session = fx.Session())
        {
            await session.ConnectAsync();
            Assert.Equal(SessionState.Connected, session.State);
            var admin = await fx.Admin.NextSessionAsync(SessionFixture.Wait);
            Assert.Equal(Protocol.Version, admin.Version);
            await admin.ByeAsync();
            await session.Completion.WaitAsync(SessionFixture.Wait);
            Assert.Equal("상담원이 연결을 끊었습니다.", session.EndReason);
        }
        Assert.Equal([false], fx.Host.Asked);

        await using var again = fx.Session();
        await again.ConnectAsync();
        Assert.Equal([false], fx.Host.Asked);
        await again.DisconnectAsync();
        Assert.Equal("bye", await (await fx.Admin.NextSessionAsync(SessionFixture.Wait)).Ended.WaitAsync(SessionFixture.Wait));
    }

    [Fact]
    public async Task Direct_AChangedCertificateAsksAgain_AndRefusingEndsIt()
    {
        using var fx = new SessionFixture();
        // Pins a different value for the target's address, so the certificate the host presents no
        // longer matches.
        fx.Trust.Set(fx.Target().Address, new byte[32]);
        fx.Host.Answer = false;
        await using var session = fx.Session();
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.ConnectAsync());
        Assert.Equal([true], fx.Host.Asked);
        // Refusing the prompt must stop the session before the admin side ever registers it.
        Assert.Empty(fx.Admin.Sessions);
    }

    [Fact]
    public async Task AWrongKey_GivesTheWrongKeyText()
    {
        using var fx = new SessionFixture();
        await using var session = fx.Session(fx.Target(key: "07000000"));
        var ex = await Assert.ThrowsAsync<AuthFailedException>(() => session.ConnectAsync());
        Assert.Equal(AuthCrypto.Describe(AuthStatus.WrongKey), ex.Message);
    }

    [Fact]
    public async Task ThroughTheRelay_TheRoomMustHoldTheConfiguredCode_AndAnEmptyRoomIsNoHost()
    {
        using var fx = new SessionFixture(viaRelay: true);
        // A code derived from other bytes names a room the host is not waiting in.
        var otherCode = AuthCrypto.SecurityCode(new byte[32]);
        await using (var wrong = fx.Session(fx.Target(securityCode: otherCode)))
            await Assert.ThrowsAsync<InvalidOperationException>(() => wrong.ConnectAsync());
        await using (var empty = fx.Session(fx.Target() with { Room = "nobodyhere07" }))
            Assert.Equal(RelayRendezvous.DescribeStatus(RelayRendezvous.StatusNoHost),
                (await Assert.ThrowsAsync<RelayRefusedException>(() => empty.ConnectAsync())).Message);

        await using var session = fx.Session();
        await session.ConnectAsync();
        Assert.Equal(SessionState.Connected, session.State);
        // The relay path never raises a certificate prompt.
        Assert.Empty(fx.Host.Asked);
    }

    [Fact]
    public async Task ADroppedConnection_ResumesThroughTheRelay()
    {
        using var fx = new SessionFixture(viaRelay: true);
        await using var session = fx.Session();
        await session.ConnectAsync();
        var admin = await fx.Admin.NextSessionAsync(SessionFixture.Wait);
        var states = new List<SessionState>();
        // Subscribed after connecting so only the drop and resume are recorded. The lock is there
        // because the handler may run on another thread.
        session.StateChanged += s => { lock (states) states.Add(s.State); };
        await SessionFixture.Until(() => fx.Admin.Sessions.Count == 1);
        admin.Drop();
        await SessionFixture.Until(() => admin.Resumes == 1 && session.State == SessionState.Connected);
        Assert.Equal([SessionState.Reconnecting, SessionState.Connected], states);
        await session.DisconnectAsync();
        Assert.Equal("bye", await admin.Ended.WaitAsync(SessionFixture.Wait));
    }

    [Fact]
    public void Targets_ComeFromTheSettings()
    {
        var relay = SessionTarget.FromSettings(new ClientSettings { UseRelay = true, SecurityCode = "ABCD-0000-0000-0000-0000-0000" }, "relay.example:7701", "07-123456", out var error);
        Assert.Null(error);
        // The host and port are split from "relay.example:7701", and the room comes from the code
        // with its dashes dropped and its letters lowercased.
        Assert.Equal(("relay.example", 7701, "abcd0000000000000000000007"), (relay!.Host, relay.Port, relay.Room));
        Assert.Null(SessionTarget.FromSettings(new ClientSettings { UseRelay = true, SecurityCode = "ABCD-0000-0000" }, "r", "07123456", out error));
        Assert.Equal(AuthCrypto.OldSecurityCodeMessage, error);
        var direct = SessionTarget.FromSettings(new ClientSettings { DirectAddress = "10.0.0.5" }, null, "07123456", out _);
        // A direct address with no port falls back to 7700 and has no room.
        Assert.Equal(("10.0.0.5", 7700, (string?)null), (direct!.Host, direct.Port, direct.Room));
        Assert.Null(SessionTarget.FromSettings(new ClientSettings(), null, "07123456", out error));
        Assert.StartsWith("관리자 주소가 없습니다", error);
        Assert.Null(SessionTarget.FromSettings(new ClientSettings(), null, "123456", out error));
        Assert.Equal(AuthCrypto.OldAccessKeyMessage, error);
    }
}
