using ObvaRio.Admin;
using ObvaRio.Client.Support;
using ObvaRio.Shared;

namespace ObvaRio.Tests.Support;

public class LiveTests
{
    private static readonly TimeSpan Wait = SessionFixture.Wait;

    private static async Task<(SupportSession, AdminSession)> Connect(SessionFixture fx)
    {
        var session = fx.Session();
        await session.ConnectAsync();
        return (session, await fx.Admin.NextSessionAsync(Wait));
    }

    [Fact]
    public async Task StartStream_SendsFramesFromTheCapture_AndStopStreamStopsIt()
    {
        using var fx = new SessionFixture();
        var (session, admin) = await Connect(fx);
        // 12 fps and quality 70 must reach the capture unchanged.
        await admin.SendAsync(MessageType.StartStream, new StartStreamMessage(12, 70).Encode());
        var frame = FrameMessage.Decode(await admin.ExpectAsync(MessageType.Frame, Wait));
        // FakeCapture always sends 4x3 frames.
        Assert.Equal((4, 3), (frame.Width, frame.Height));
        Assert.Equal((12, 70), fx.Host.Capture!.Started);
        await admin.SendAsync(MessageType.StopStream);
        // Polling is needed because the stop is handled after the send returns.
        await SessionFixture.Until(() => !fx.Host.Capture.IsRunning);
        await session.DisconnectAsync();
    }

    [Fact]
    public async Task Input_IsInjectedOnlyWhileControlIsAllowed_AndControlStateFollowsTheCustomer()
    {
        using var fx = new SessionFixture();
        var (session, admin) = await Connect(fx);
        // Control starts out allowed.
        Assert.True(ControlStateMessage.Decode(await admin.ExpectAsync(MessageType.ControlState, Wait)).Allowed);
        session.SetControlAllowed(false);
        Assert.False(ControlStateMessage.Decode(await admin.ExpectAsync(MessageType.ControlState, Wait)).Allowed);
        await admin.SendAsync(MessageType.MouseMove, new MouseMoveMessage(1, 2).Encode());
        await admin.SendAsync(MessageType.Key, new KeyMessage(65, true, false).Encode());
        // Messages are handled in order, so once the clear is seen the two inputs were refused.
        await admin.SendAsync(MessageType.DrawClear);
        await SessionFixture.Until(() => fx.Host.Drawing.Count == 1);
        session.SetControlAllowed(true);
        // Waits for the new state so the inputs below are not sent before it takes effect.
        await admin.ExpectAsync(MessageType.ControlState, Wait);
        var allowed = new MouseButtonMessage(MouseButtonKind.Right, true, 3, 4);
        await admin.SendAsync(MessageType.MouseButton, allowed.Encode());
        await admin.SendAsync(MessageType.MouseWheel, new MouseWheelMessage(-120, false).Encode());
        await SessionFixture.Until(() => fx.Host.Inputs.Count == 2);
        // Inputs keep their order and compare by value.
        Assert.Equal([allowed, new MouseWheelMessage(-120, false)], fx.Host.Inputs);
    }

    [Fact]
    public async Task InputOnOneSession_TellsTheOtherSessionsAdmins_WhoIsInControl()
    {
        using var fx = new SessionFixture();
        var (_, first) = await Connect(fx);
        var (_, second) = await Connect(fx);
        await first.SendAsync(MessageType.MouseMove, new MouseMoveMessage(1, 2).Encode());
        // The second session's admin learns that agent 7 is in control. Both sessions share one
        // AdminServer, so both are agent 7.
        var activity = AgentInfoMessage.Decode(await second.ExpectAsync(MessageType.ControlActivity, Wait));
        Assert.Equal(7, activity.AgentNumber);
        // The first admin had already received AgentInfo on connect.
        Assert.Equal(7, AgentInfoMessage.Decode(await first.ExpectAsync(MessageType.AgentInfo, Wait)).AgentNumber);
    }

    [Fact]
    public async Task Monitors_AreListedOnConnect_AndSelectMonitorReachesTheSelection()
    {
        using var fx = new SessionFixture();
        var (_, admin) = await Connect(fx);
        var list = MonitorListMessage.Decode(await admin.ExpectAsync(MessageType.MonitorList, Wait));
        // -1 means no monitor has been selected yet.
        Assert.Equal(-1, list.Selected);
        Assert.Equal([(0, 0, 1920, 1080), (1920, 0, 1280, 1024)], list.Monitors);
        await admin.SendAsync(MessageType.SelectMonitor, new SelectMonitorMessage(1).Encode());
        // The selection makes the customer send the list again.
        Assert.Equal(1, MonitorListMessage.Decode(await admin.ExpectAsync(MessageType.MonitorList, Wait)).Selected);
        Assert.Equal([1], fx.Host.Selected);
    }

    [Fact]
    public async Task DrawStrokeAndDrawClear_ReachTheOverlay_AndTheEndClearsTheSessionsStrokes()
    {
        using var fx = new SessionFixture();
        var (session, admin) = await Connect(fx);
        var stroke = new DrawStrokeMessage(1, true, [(10, 20)]);
        await admin.SendAsync(MessageType.DrawStroke, stroke.Encode());
        await admin.SendAsync(MessageType.DrawClear);
        // One stroke and one clear so far.
        await SessionFixture.Until(() => fx.Host.Drawing.Count == 2);
        await admin.ByeAsync();
        await session.Completion.WaitAsync(Wait);
        // Ending the session adds one more clear for its owner.
        Assert.Equal(3, fx.Host.Drawing.Count);
        Assert.All(fx.Host.Drawing, d => Assert.Same(session, d.Owner));
        Assert.Equal(stroke.Points, fx.Host.Drawing[0].Stroke!.Points);
        Assert.Null(fx.Host.Drawing[2].Stroke);
        // The banner is closed when the session ends.
        Assert.Null(fx.Host.BannerText);
    }

    [Fact]
    public async Task AnAcceptedRestart_SavesTheStateAndSaysStarting_AndAStartGivenThatStateResumes()
    {
        using var fx = new SessionFixture(viaRelay: true);
        var (session, admin) = await Connect(fx);
        // The banner shows the agent number as two digits.
        Assert.Equal("연결됨: 상담원 07", fx.Host.BannerText);
        await admin.SendAsync(MessageType.RestartRequest);
        Assert.Equal(RestartNoticeMessage.Starting, RestartNoticeMessage.Decode(await admin.ExpectAsync(MessageType.RestartNotice, Wait)).Status);
        var state = fx.Host.SavedRestart!;
        // The saved state points back through the relay into the same room.
        Assert.Equal(("127.0.0.1", fx.Relay!.Port, fx.Admin.Room), (state.Host, state.Port, state.RoomId));
        Assert.Equal(fx.Admin.CertificateHash, state.CertificateHash);
        Assert.Equal(admin.Secret, state.Secret);
        // The restart itself happens after the notice, so it is awaited.
        await SessionFixture.Until(() => fx.Host.Restarts == 1);

        // The old process is gone after a restart; the new one comes back with the saved state alone.
        admin.Drop();
        // Connecting at all proves the resume: it carries no access key, only the saved secret.
        await using var resumed = new SupportSession(state, fx.Host, fx.Trust);
        await resumed.ConnectAsync();
        await SessionFixture.Until(() => admin.Resumes >= 1);
        // The agent number is known again after resuming.
        Assert.Equal(7, resumed.AgentNumber);
    }

    [Fact]
    public async Task ACancelledRestart_SaysCanceled()
    {
        using var fx = new SessionFixture();
        fx.Host.RestartAnswer = false;
        var (_, admin) = await Connect(fx);
        await admin.SendAsync(MessageType.RestartRequest);
        Assert.Equal(RestartNoticeMessage.Canceled, RestartNoticeMessage.Decode(await admin.ExpectAsync(MessageType.RestartNotice, Wait)).Status);
        // A declined restart saves nothing.
        Assert.Null(fx.Host.SavedRestart);
    }

    [Fact]
    public async Task AVersion7Session_GetsNoneOfTheVersion8Or9Messages()
    {
        using var fx = new SessionFixture(maxVersion: 7);
        var (session, admin) = await Connect(fx);
        Assert.Equal((7, 7), (session.Version, admin.Version));
        // AgentInfo is still sent at version 7.
        await admin.ExpectAsync(MessageType.AgentInfo, Wait);
        await admin.SendAsync(MessageType.DrawStroke, new DrawStrokeMessage(0, true, [(1, 1)]).Encode());
        await admin.SendAsync(MessageType.SelectMonitor, new SelectMonitorMessage(1).Encode());
        await admin.SendAsync(MessageType.MouseMove, new MouseMoveMessage(5, 5).Encode());
        // Messages are handled in order, so once the later mouse move arrives, the draw and select
        // before it were dropped.
        await SessionFixture.Until(() => fx.Host.Inputs.Count == 1);
        Assert.Empty(fx.Host.Drawing);
        Assert.Empty(fx.Host.Selected);
        // A short wait is enough because no monitor list is expected at all.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => admin.ExpectAsync(MessageType.MonitorList, TimeSpan.FromMilliseconds(300)));
    }
}
