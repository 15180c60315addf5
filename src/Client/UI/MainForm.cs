using System.ComponentModel;
using System.Diagnostics;
using System.Net.Sockets;
using ObvaRio.Client.Network;
using ObvaRio.Client.Platform;
using ObvaRio.Client.Service;
using ObvaRio.Client.Support;
using ObvaRio.Shared;

namespace ObvaRio.Client.UI;

/// <summary>
/// 고객의 창: 상담원이 알려준 접속 키로 연결하고, 제어를 허용하거나 거두고, 끊고, 파일을 주고받고, 설정을 연다.
/// 세션에 이 PC의 진짜 조각(화면 캡처, 입력, 모니터, 화면 펜, 알림, 확인 창, 서비스)을 건넨다. 고정 등록했거나
/// --background로 시작하면 작업 표시줄 아이콘으로 숨어서 돈다.
/// </summary>
sealed partial class MainForm : Form, ISessionHost
{
    private readonly AutoUpdater _updater;
    private readonly string? _startupMessage;
    private readonly ClientSettings _clientSettings = ClientSettings.Load();
    private readonly FixedHost _fixed;
    private readonly InputInjector _input = new();
    private readonly List<SupportSession> _sessions = [];
    private SupportSession? _keySession;
    private volatile bool _controlAllowed = true;
    private bool _exiting;

    public MainForm(AutoUpdater updater, string? startupMessage)
    {
        InitializeComponent();
        Icon = Brand.AppIcon;
        _tray.Icon = Brand.TrayIcon();
        _updater = updater;
        _startupMessage = startupMessage;
        _fixed = new FixedHost(this);
        _fixed.SessionStarted += Track;
        _updater.Installed += OnUpdateInstalled;
    }

    /// <summary>창 없이 작업 표시줄 아이콘으로 시작한다(--background).</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool StartHidden { get; init; }

    /// <summary>관리자 권한 자동 실행으로 다시 시작해 창을 한 번 보여 준다.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ElevatedRestarted { get; init; }

    /// <summary>업데이트를 물어볼 중계 서버.</summary>
    public string? UpdateRelay => Program.Relays?.Current;

    /// <summary>상담 중이 아니어야 업데이트를 설치한다.</summary>
    public bool CanInstallUpdate() => !LiveSessions().Any();

    public bool RestartForUpdate { get; private set; }
    public bool RestartHidden { get; private set; }
    public bool RestartElevated { get; private set; }

    // ---- 창 ---------------------------------------------------------------

    protected override void SetVisibleCore(bool value)
    {
        // A hidden start still needs a handle, for the tray and for the sessions' calls to this thread.
        if (!IsHandleCreated && StartHidden)
        {
            CreateHandle();
            value = false;
            // A form that is never shown never raises Load, so OnLoad runs here. The _loaded flag
            // stops it from running a second time when the window is shown later.
            OnLoad(EventArgs.Empty);
        }
        base.SetVisibleCore(value);
    }

    private bool _loaded;

    protected override void OnLoad(EventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        base.OnLoad(e);
        DrawOverlay.Attach(this);
        // The tray icon shows for a fixed PC or a background start.
        _tray.Visible = _fixed.Registration is not null || StartHidden;
        _fixed.Start();
        if (ElevatedRestarted) SetStatus("관리자 권한으로 다시 시작했습니다.");
        if (_startupMessage is not null)
        {
            SetStatus(_startupMessage);
            // The balloon is used only when the window is hidden.
            if (!Visible) _tray.ShowBalloonTip(8000, "ObvaRio", _startupMessage, ToolTipIcon.Info);
        }
        // The logon task and the service start this program without --after-restart, so a saved state is
        // resumed whatever the command line; Take returns null when there is none.
        _ = ResumeAfterRestartAsync();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A fixed PC, or a start in the background, keeps running in the tray when the window is closed.
        if (e.CloseReason == CloseReason.UserClosing && !_exiting && (_fixed.Registration is not null || StartHidden))
        {
            e.Cancel = true;
            Hide();
            _tray.Visible = true;
            return;
        }
        var live = LiveSessions();
        // Disconnecting runs on the thread pool so its awaits don't need this blocked UI thread.
        // The wait is capped at three seconds.
        if (live.Length > 0)
            Task.Run(() => Task.WhenAll(live.Select(s => s.DisconnectAsync()))).Wait(TimeSpan.FromSeconds(3));
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _fixed.Dispose();
        _tray.Visible = false;
        base.OnFormClosed(e);
    }

    /// <summary>
    /// The tray icon also shows whenever the window is hidden, so a hidden window can always be
    /// reopened.
    /// </summary>
    private void UpdateTray() => _tray.Visible = !Visible || _fixed.Registration is not null || StartHidden;

    private void OnTrayOpenClick(object? sender, EventArgs e)
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void OnTrayExitClick(object? sender, EventArgs e)
    {
        if (LiveSessions().Length > 0 && MessageBox.Show(this, "상담원과 연결되어 있습니다. 연결을 끊고 끝낼까요?", "ObvaRio",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _exiting = true;
        Close();
    }

    // ---- 연결 ---------------------------------------------------------------

    private async void OnConnectClick(object? sender, EventArgs e)
    {
        // Only one access-key session is allowed at a time; a fixed PC's sessions don't count
        // here.
        if (_keySession is { State: not SessionState.Ended })
        {
            SetStatus("이미 상담원과 연결되어 있습니다.", true);
            return;
        }
        var target = SessionTarget.FromSettings(_clientSettings, Program.Relays?.Current, _accessKey.Text, out var error);
        if (target is null)
        {
            SetStatus(error!, true);
            return;
        }
        _connect.Enabled = false;
        SetStatus("연결하는 중...");
        var session = new SupportSession(target, this);
        // Tracked before connecting, so state changes during the connect reach the form and the
        // current control choice applies from the start.
        Track(session);
        try
        {
            await session.ConnectAsync();
            _keySession = session;
            _accessKey.Clear();
        }
        catch (Exception ex)
        {
            // The session was tracked before connecting, so a failed one is removed here.
            Untrack(session);
            // A default relay that cannot be reached is reported, so the next attempt asks another.
            if (ex is SocketException or OperationCanceledException && target.ViaRelay && _clientSettings.RelayAddress.Length == 0)
                Program.Relays?.ReportFailure();
            SetStatus("연결하지 못했습니다: " + SettingsForm.DescribeError(ex), true);
        }
        finally
        {
            UpdateUi();
        }
    }

    /// <summary>Windows를 다시 시작하기 전의 세션이 저장돼 있으면 다시 붙는다.</summary>
    private async Task ResumeAfterRestartAsync()
    {
        if (RestartResume.Take() is not { } state) return;
        // Setting the box raises OnAllowControlChanged. That puts the saved choice in
        // _controlAllowed before Track passes it to the new session.
        _allowControl.Checked = state.ControlAllowed;
        var session = new SupportSession(state, this);
        Track(session);
        SetStatus("다시 시작하기 전의 상담원과 다시 연결하는 중...");
        try
        {
            await session.ConnectAsync();
            _keySession = session;
        }
        catch (Exception ex)
        {
            Untrack(session);
            SetStatus("다시 연결하지 못했습니다: " + SettingsForm.DescribeError(ex), true);
        }
        UpdateUi();
    }

    private void Track(SupportSession session)
    {
        session.SetControlAllowed(_controlAllowed);
        // The list is touched from the UI thread and from session and fixed-host callbacks, so
        // every access is locked.
        lock (_sessions) _sessions.Add(session);
        session.StateChanged += OnSessionChanged;
        // Track may run off the UI thread when a fixed PC's session starts, so the UI update is
        // marshalled.
        OnUi(UpdateUi);
    }

    private void Untrack(SupportSession session)
    {
        session.StateChanged -= OnSessionChanged;
        lock (_sessions) _sessions.Remove(session);
    }

    private void OnSessionChanged(SupportSession session)
    {
        if (session.State == SessionState.Ended)
        {
            // Ended sessions leave the list at once; the status text is set on the UI thread.
            Untrack(session);
            OnUi(() => SetStatus(session.EndReason ?? "연결이 끝났습니다."));
        }
        OnUi(UpdateUi);
    }

    private SupportSession[] LiveSessions()
    {
        lock (_sessions) return _sessions.Where(s => s.State is SessionState.Connected or SessionState.Reconnecting).ToArray();
    }

    private void UpdateUi()
    {
        var live = LiveSessions();
        _disconnect.Enabled = live.Length > 0;
        _sendFile.Enabled = live.Any(s => s.State == SessionState.Connected);
        // Only the access-key session blocks a new connection.
        _connect.Enabled = _keySession is null or { State: SessionState.Ended };
        if (live.Length > 0)
            SetStatus(live.Any(s => s.State == SessionState.Reconnecting)
                ? "연결이 끊겨 다시 연결하는 중..."
                : "연결됨: " + string.Join(", ", live.Select(s => s.AgentLabel)), color: Color.SeaGreen);
    }

    private void OnAllowControlChanged(object? sender, EventArgs e)
    {
        _controlAllowed = _allowControl.Checked;
        foreach (var session in LiveSessions()) session.SetControlAllowed(_controlAllowed);
    }

    private void OnDisconnectClick(object? sender, EventArgs e)
    {
        foreach (var session in LiveSessions()) _ = session.DisconnectAsync();
    }

    private void OnSendFileClick(object? sender, EventArgs e)
    {
        // The access-key session is preferred; otherwise the first connected session is used.
        var session = _keySession is { State: SessionState.Connected } key ? key : LiveSessions().FirstOrDefault(s => s.State == SessionState.Connected);
        if (session is null) return;
        using var dialog = new OpenFileDialog { Title = "상담원에게 보낼 파일" };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            _ = Task.Run(() => session.Files.SendAsync(dialog.FileName));
    }

    private void OnSettingsClick(object? sender, EventArgs e)
    {
        using (var settings = new SettingsForm(_clientSettings, _fixed))
        {
            if (settings.ShowDialog(this) == DialogResult.OK) Program.Relays?.SettingsChanged();
        }
        UpdateTray();
        // Raised to an elevated auto-start while this process is not: start again through the task.
        if (_fixed.Registration is not null && _fixed.AutoStartMode == AutoStartMode.Elevated && !Elevation.IsElevated
            && LiveSessions().Length == 0)
        {
            RestartElevated = true;
            _exiting = true;
            Close();
        }
    }

    private void OnUpdateInstalled() => OnUi(() =>
    {
        RestartForUpdate = true;
        // Records whether the window was hidden when the update was installed.
        RestartHidden = !Visible;
        _exiting = true;
        Close();
    });

    private void SetStatus(string text, bool error = false, Color? color = null)
    {
        _status.Text = text;
        _status.ForeColor = error ? Color.Firebrick : color ?? SystemColors.GrayText;
    }

    /// <summary>이 창의 스레드에서 한다. 창이 없어졌으면 하지 않는다.</summary>
    private Task<T> OnUi<T>(Func<T> action, T fallback)
    {
        // When the form is gone, the action is skipped and fallback is returned.
        if (IsDisposed || !IsHandleCreated) return Task.FromResult(fallback);
        // Already on the UI thread, so the action runs at once.
        if (!InvokeRequired) return Task.FromResult(action());
        // Continuations run asynchronously, so awaiting code does not resume inside the
        // BeginInvoke callback on the UI thread.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // BeginInvoke can still throw if the handle is destroyed after the check above; the
            // caller then gets fallback.
            BeginInvoke(() =>
            {
                try { done.SetResult(action()); }
                catch (Exception e) { done.SetException(e); }
            });
        }
        catch (InvalidOperationException) { done.TrySetResult(fallback); }
        return done.Task;
    }

    private void OnUi(Action action) => OnUi(() => { action(); return true; }, false);

    // ---- 세션에 건네는 것 -------------------------------------------------------

    public Task<bool> ConfirmAdminAsync(byte[] certificateHash, bool changed) => OnUi(() =>
    {
        // Any result but OK, and the fallback when the form is gone, make the session refuse the
        // admin.
        using var dialog = new SecurityCodeDialog(certificateHash, changed);
        return dialog.ShowDialog(this) == DialogResult.OK;
    }, false);

    public IReadOnlyCollection<SupportSession> Sessions { get { lock (_sessions) return _sessions.ToArray(); } }

    public IScreenCapture CreateCapture(Func<bool> controlAllowed) => new ScreenStreamer(controlAllowed);

    public IInputInjector Input => _input;

    public IReadOnlyList<Rectangle> Monitors => MonitorLayout.Monitors;

    public int SelectedMonitor => MonitorLayout.Selected;

    public bool SelectMonitor(int index) => MonitorLayout.Select(index);

    public event Action? MonitorsChanged
    {
        add => MonitorLayout.Changed += value;
        remove => MonitorLayout.Changed -= value;
    }

    public void Draw(object owner, DrawStrokeMessage stroke) => DrawOverlay.Add(owner, stroke);

    public void ClearDrawing(object owner) => DrawOverlay.Clear(owner);

    public Task<bool> AskRestartAsync() => OnUi(() =>
    {
        using var notice = new RestartNoticeForm();
        notice.ShowDialog(this);
        return notice.Accepted;
    }, false);

    public bool SaveRestart(RestartResume.State state) => RestartResume.Save(state);

    public bool RestartWindows()
    {
        try
        {
            using var shutdown = Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0") { UseShellExecute = false, CreateNoWindow = true });
            // Counted as a restart only when shutdown.exe exits with 0 within ten seconds.
            if (shutdown is not null && shutdown.WaitForExit(10_000) && shutdown.ExitCode == 0) return true;
        }
        catch (Win32Exception) { }
        // Nothing restarts, so nothing may resume later.
        RestartResume.Delete();
        return false;
    }

    /// <summary>
    /// Possible only when the service started this program.
    /// </summary>
    public bool SecureAttention() => ServiceClient.LaunchedByService && ServiceClient.SecureAttention();

    public IBanner ShowBanner(Action disconnect) => new UiBanner(this, disconnect);

    public string ReceiveFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    public Task<bool> AcceptFileAsync(IncomingFileOffer offer) => OnUi(() =>
    {
        var warning = offer.LooksExecutable
            ? "\n\n주의: 열면 실행되는 파일입니다. 상담원이 보낸 것이 확실할 때만 받아 주세요."
            : "";
        return MessageBox.Show(this, $"상담원이 파일을 보내려고 합니다.\n\n{offer.FileName} ({FileNameSafety.FormatSize(offer.Size)})\n\n다운로드 폴더에 받을까요?{warning}",
            "파일 받기", MessageBoxButtons.YesNo, offer.LooksExecutable ? MessageBoxIcon.Warning : MessageBoxIcon.Question) == DialogResult.Yes;
    }, false);

    public void TrackTransfer(FileTransferManager manager, FileTransfer transfer) => _transfers.Track(manager, transfer);

    /// <summary>세션의 알림을 이 창의 스레드에서 BannerForm으로 보여 준다.</summary>
    private sealed class UiBanner(MainForm form, Action disconnect) : IBanner
    {
        private BannerForm? _banner;

        /// <summary>
        /// The BannerForm is created lazily, on the UI thread, on first use. Every call reaches it
        /// through OnUi.
        /// </summary>
        private void Run(Action<BannerForm> action) => form.OnUi(() => action(_banner ??= new BannerForm(disconnect)));

        public void SetMessage(string text) => Run(b => b.SetMessage(text));
        public void Show() => Run(b => b.Show());
        public void Close() => Run(b => b.Close());
    }
}
