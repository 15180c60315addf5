using ObvaRio.Client.Network;
using ObvaRio.Client.Platform;
using ObvaRio.Shared;

namespace ObvaRio.Client.Support;

/// <summary>연결된 동안: 화면, 제어, 모니터, 화면 펜, 다시 시작, Ctrl+Alt+Del, 알림.</summary>
internal sealed partial class SupportSession
{
    private IScreenCapture? _capture;
    private IBanner? _banner;
    private volatile bool _controlAllowed = true;
    private long _lastActivity = long.MinValue / 2;
    private bool _watchingMonitors;

    /// <summary>이 세션의 상담원 번호. 접속 키(또는 중계 방 번호)의 앞 두 자리, 모르면 AgentInfoMessage.Unknown.</summary>
    public byte AgentNumber { get; }

    /// <summary>"상담원 07"처럼 고객에게 보일 이름.</summary>
    public string AgentLabel => new AgentInfoMessage(AgentNumber, "").Label;

    public void SetControlAllowed(bool allowed)
    {
        if (_controlAllowed == allowed) return;
        _controlAllowed = allowed;
        _ = SendAsync(MessageType.ControlState, new ControlStateMessage(allowed).Encode());
    }

    private static byte AgentFrom(SessionTarget target)
    {
        var digits = target.AccessKey.Length >= AuthCrypto.AgentDigits
            ? target.AccessKey[..AuthCrypto.AgentDigits]
            : target.Room is { Length: >= AuthCrypto.AgentDigits } room ? room[^AuthCrypto.AgentDigits..] : "";
        return byte.TryParse(digits, out var number) && number <= AuthCrypto.MaxAgentNumber ? number : AgentInfoMessage.Unknown;
    }

    /// <summary>연결될 때마다(처음과 재연결 뒤) 관리자에게 지금 상태를 알린다.</summary>
    private async Task OnConnectedAsync()
    {
        await SendAsync(MessageType.ControlState, new ControlStateMessage(_controlAllowed).Encode());
        if (Version >= Protocol.AgentInfoVersion)
            await SendAsync(MessageType.AgentInfo, new AgentInfoMessage(AgentNumber, "").Encode());
        if (Version >= Protocol.MonitorVersion)
        {
            if (!_watchingMonitors)
            {
                _watchingMonitors = true;
                _host.MonitorsChanged += OnMonitorsChanged;
            }
            await SendMonitorsAsync();
        }
    }

    private void OnMonitorsChanged() => _ = SendMonitorsAsync();

    private Task SendMonitorsAsync() => SendAsync(MessageType.MonitorList, new MonitorListMessage(_host.SelectedMonitor,
        _host.Monitors.Take(MonitorListMessage.MaxMonitors).Select(r => (r.X, r.Y, r.Width, r.Height)).ToArray()).Encode());

    private void UpdateBanner()
    {
        switch (State)
        {
            case SessionState.Connected:
                _banner ??= _host.ShowBanner(() => _ = DisconnectAsync());
                _banner.SetMessage($"연결됨: {AgentLabel}");
                _banner.Show();
                break;
            case SessionState.Reconnecting:
                _banner?.SetMessage($"다시 연결하는 중: {AgentLabel}");
                break;
        }
    }

    /// <summary>세션이 끝나면 화면 보내기를 멈추고, 이 세션의 그림과 알림을 치운다.</summary>
    private void OnEnded()
    {
        _capture?.Stop();
        if (_watchingMonitors) _host.MonitorsChanged -= OnMonitorsChanged;
        _host.ClearDrawing(this);
        _files?.Dispose();
        _banner?.Close();
    }

    /// <summary>세션 중의 메시지. 그 버전이 알지 못하는 기능의 메시지는 버린다.</summary>
    private async Task HandleAsync(MessageType type, byte[] payload)
    {
        switch (type)
        {
            case MessageType.StartStream:
                var start = StartStreamMessage.Decode(payload);
                _capture ??= _host.CreateCapture(() => _controlAllowed);
                _capture.Start(start.Fps, start.Quality, SendFrame);
                break;
            case MessageType.StopStream:
                _capture?.Stop();
                break;
            case MessageType.MouseMove:
                var move = MouseMoveMessage.Decode(payload);
                if (AllowInput()) _host.Input.Move(move);
                break;
            case MessageType.MouseButton:
                var button = MouseButtonMessage.Decode(payload);
                if (AllowInput()) _host.Input.Button(button);
                break;
            case MessageType.MouseWheel:
                var wheel = MouseWheelMessage.Decode(payload);
                if (AllowInput()) _host.Input.Wheel(wheel);
                break;
            case MessageType.Key:
                var key = KeyMessage.Decode(payload);
                if (AllowInput()) _host.Input.Key(key);
                break;
            case MessageType.SelectMonitor when Version >= Protocol.MonitorVersion:
                _host.SelectMonitor(SelectMonitorMessage.Decode(payload).Index);
                break;
            case MessageType.DrawStroke when Version >= Protocol.DrawVersion:
                _host.Draw(this, DrawStrokeMessage.Decode(payload));
                break;
            case MessageType.DrawClear when Version >= Protocol.DrawVersion:
                _host.ClearDrawing(this);
                break;
            case MessageType.RestartRequest when Version >= Protocol.RestartVersion:
                // The countdown runs beside the loop, so pings and input keep flowing meanwhile.
                _ = Task.Run(RestartAsync);
                break;
            case MessageType.DeviceRegistered:
                _registered?.TrySetResult(DeviceRegisteredMessage.Decode(payload));
                break;
            case MessageType.DeviceRemove when IsDevice:
                DeviceRemoved?.Invoke(this);
                break;
            case MessageType.SecureAttention when Version >= Protocol.SecureAttentionVersion:
                if (_controlAllowed) _host.SecureAttention();
                break;
            default:
                await HandleFileAsync(type, payload);
                break;
        }
    }

    /// <summary>프레임 하나를 보낸다. 보낼 때까지 캡처 루프를 붙잡아 둬 느린 연결에 프레임이 쌓이지 않게 한다.</summary>
    private void SendFrame(byte[] frame) => SendAsync(MessageType.Frame, frame).GetAwaiter().GetResult();

    /// <summary>
    /// 제어를 허용했으면 true. 이 세션이 입력을 넣는 동안 이 PC의 다른 세션 관리자에게 ControlActivity를
    /// ControlActivityInterval에 한 번씩 알린다.
    /// </summary>
    private bool AllowInput()
    {
        if (!_controlAllowed) return false;
        var now = Environment.TickCount64;
        if (now - Interlocked.Read(ref _lastActivity) >= (long)Protocol.ControlActivityInterval.TotalMilliseconds)
        {
            Interlocked.Exchange(ref _lastActivity, now);
            var activity = new AgentInfoMessage(AgentNumber, "").Encode();
            foreach (var other in _host.Sessions)
                if (other != this && other.Version >= Protocol.AgentInfoVersion)
                    _ = other.SendAsync(MessageType.ControlActivity, activity);
        }
        return true;
    }

    /// <summary>
    /// 상담원의 다시 시작 요청: 고객에게 묻고(초읽기), 승인되면 다시 붙을 상태를 남기고 Starting을 알린 뒤
    /// Windows를 다시 시작한다. 취소면 Canceled, 남기거나 다시 시작하지 못하면 Failed.
    /// </summary>
    private async Task RestartAsync()
    {
        if (!await _host.AskRestartAsync())
        {
            await SendAsync(MessageType.RestartNotice, new RestartNoticeMessage(RestartNoticeMessage.Canceled).Encode());
            return;
        }
        var saved = _resumeSecret is { } secret && _certificateHash is { } hash && _host.SaveRestart(new RestartResume.State(
            _target.Host, _target.Port, _target.Room ?? "", hash, secret, _controlAllowed, Version,
            DateTime.UtcNow + Protocol.RestartGrace));
        if (!saved)
        {
            await SendAsync(MessageType.RestartNotice, new RestartNoticeMessage(RestartNoticeMessage.Failed).Encode());
            return;
        }
        await SendAsync(MessageType.RestartNotice, new RestartNoticeMessage(RestartNoticeMessage.Starting).Encode());
        if (!_host.RestartWindows())
            await SendAsync(MessageType.RestartNotice, new RestartNoticeMessage(RestartNoticeMessage.Failed).Encode());
    }

}
