using System.Drawing;
using ObvaRio.Admin;
using ObvaRio.Client.Network;
using ObvaRio.Client.Platform;
using ObvaRio.Client.Support;
using ObvaRio.Shared;
using ObvaRio.Tests.Relay;

namespace ObvaRio.Tests.Support;

/// <summary>The program's hand-offs, replaced where they are Windows screens or Win32 calls, recording what reaches them.</summary>
internal sealed class FakeHost : ISessionHost, IInputInjector, IBanner
{
    public bool Answer = true;
    public List<bool> Asked = [];
    public List<object> Inputs = [];
    public List<(object Owner, DrawStrokeMessage? Stroke)> Drawing = [];
    public List<int> Selected = [];
    public List<Rectangle> MonitorRects = [new(0, 0, 1920, 1080), new(1920, 0, 1280, 1024)];
    public bool RestartAnswer = true;
    public RestartResume.State? SavedRestart;
    public int Restarts;
    public string? BannerText;
    public FakeCapture? Capture;
    public List<SupportSession> Live = [];
    public bool AcceptFiles = true;
    public List<IncomingFileOffer> Offers = [];
    public List<FileTransfer> Tracked = [];
    public string ReceiveFolder { get; set; } = "";

    public Task<bool> ConfirmAdminAsync(byte[] certificateHash, bool changed)
    {
        // Sessions call this from their own threads.
        lock (Asked) Asked.Add(changed);
        return Task.FromResult(Answer);
    }

    public IReadOnlyCollection<SupportSession> Sessions => Live;
    /// <summary>
    /// Each new capture replaces the last, so Capture is always the newest one.
    /// </summary>
    public IScreenCapture CreateCapture(Func<bool> controlAllowed) => Capture = new FakeCapture();
    public IInputInjector Input => this;
    public IReadOnlyList<Rectangle> Monitors => MonitorRects;
    public int SelectedMonitor { get; set; } = -1;
    public event Action? MonitorsChanged;
    public bool SelectMonitor(int index)
    {
        lock (Selected) Selected.Add(index);
        SelectedMonitor = index;
        // Raising MonitorsChanged is what makes the session send a fresh monitor list.
        MonitorsChanged?.Invoke();
        return true;
    }
    public void Draw(object owner, DrawStrokeMessage stroke) { lock (Drawing) Drawing.Add((owner, stroke)); }
    public void ClearDrawing(object owner) { lock (Drawing) Drawing.Add((owner, null)); }
    public Task<bool> AskRestartAsync() => Task.FromResult(RestartAnswer);
    public bool SaveRestart(RestartResume.State state) { SavedRestart = state; return true; }
    public bool RestartWindows() { Restarts++; return true; }
    /// <summary>
    /// Always reports that secure attention could not be sent.
    /// </summary>
    public bool SecureAttention() => false;
    /// <summary>
    /// The fake is its own banner, so BannerText shows what the session set.
    /// </summary>
    public IBanner ShowBanner(Action disconnect) => this;
    public Task<bool> AcceptFileAsync(IncomingFileOffer offer)
    {
        lock (Offers) Offers.Add(offer);
        return Task.FromResult(AcceptFiles);
    }
    /// <summary>
    /// A transfer may be reported more than once, so duplicates are skipped.
    /// </summary>
    public void TrackTransfer(FileTransferManager manager, FileTransfer transfer) { lock (Tracked) if (!Tracked.Contains(transfer)) Tracked.Add(transfer); }

    void IInputInjector.Move(MouseMoveMessage m) { lock (Inputs) Inputs.Add(m); }
    void IInputInjector.Button(MouseButtonMessage m) { lock (Inputs) Inputs.Add(m); }
    void IInputInjector.Wheel(MouseWheelMessage m) { lock (Inputs) Inputs.Add(m); }
    void IInputInjector.Key(KeyMessage m) { lock (Inputs) Inputs.Add(m); }
    void IBanner.SetMessage(string text) => BannerText = text;
    void IBanner.Show() { }
    void IBanner.Close() => BannerText = null;
}

/// <summary>A capture that sends a small JPEG-shaped frame every 20 ms while it runs.</summary>
internal sealed class FakeCapture : IScreenCapture
{
    private CancellationTokenSource? _cts;
    public (int Fps, int Quality) Started;
    public bool IsRunning => _cts is not null;

    public void Start(int fps, int quality, Action<byte[]> frameReady)
    {
        Started = (fps, quality);
        // The loop keeps its own token, so Stop clearing the field still ends this loop, and a
        // later Start gets a new one.
        var cts = _cts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                frameReady(new FrameMessage(4, 3, new byte[] { 0xFF, 0xD8, 1, 2 }).Encode());
                await Task.Delay(20);
            }
        });
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
    }
}

/// <summary>An admin stand-in (and a relay when asked) with a fresh data folder and trust file.</summary>
internal sealed class SessionFixture : IDisposable
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    public static async Task Until(Func<bool> condition)
    {
        // Polls up to 200 times 50 ms apart, about 10 seconds, then asserts. A condition met later
        // than that fails the test.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
    /// <summary>
    /// Each fixture gets a fresh temporary folder, so data and trust files never carry over between
    /// tests.
    /// </summary>
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("session");

    public SessionFixture(bool viaRelay = false, int maxVersion = ObvaRio.Shared.Protocol.Version)
    {
        // Agent number 7 is what the tests expect. maxVersion caps the protocol version the admin
        // offers.
        Admin = new AdminServer(Path.Combine(_dir.FullName, "admin"), agentNumber: 7, maxVersion);
        Trust = new AdminTrustStore(Path.Combine(_dir.FullName, "trusted.json"));
        Host.ReceiveFolder = Directory.CreateDirectory(Path.Combine(_dir.FullName, "Downloads")).FullName;
        if (viaRelay)
        {
            Relay = new RelayStandIn();
            // Blocks in the constructor because a constructor cannot await.
            Assert.True(Admin.HostInRelayAsync("127.0.0.1", Relay.Port).GetAwaiter().GetResult());
        }
        else
        {
            // Port 0 lets the system pick a free port, which is read back from Admin.Port.
            Admin.ListenDirect(0);
        }
    }

    public AdminServer Admin { get; }
    public string Root => _dir.FullName;
    public RelayStandIn? Relay { get; }
    public AdminTrustStore Trust { get; }
    public FakeHost Host { get; } = new();

    /// <summary>
    /// A direct target has no room and no security code.
    /// </summary>
    public SessionTarget Target(string? key = null, string? securityCode = null) => Relay is null
        ? new SessionTarget("127.0.0.1", Admin.Port, null, key ?? Admin.AccessKey)
        : new SessionTarget("127.0.0.1", Relay.Port, Admin.Room, key ?? Admin.AccessKey, securityCode ?? Admin.SecurityCode);

    public SupportSession Session(SessionTarget? target = null)
    {
        var session = new SupportSession(target ?? Target(), Host, Trust);
        // Added to Live so Sessions sees it and Dispose closes it.
        Host.Live.Add(session);
        return session;
    }

    public void Dispose()
    {
        // Each session gets up to Wait to close.
        foreach (var session in Host.Live) session.DisposeAsync().AsTask().Wait(Wait);
        Admin.Dispose();
        Relay?.Dispose();
        // Files still locked when the folder is deleted do not fail the test.
        try { _dir.Delete(true); } catch (IOException) { }
    }
}
