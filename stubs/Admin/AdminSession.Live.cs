// Stand-in for the counselor's admin program (another program, not in this repo): what it shows of
// a live session.
using ObvaRio.Shared;

namespace ObvaRio.Admin;

public sealed partial class AdminSession
{
    /// <summary>마지막으로 받은 화면(JPEG)의 경로: 데이터 폴더의 last_frame.jpg.</summary>
    public string LastFramePath => Path.Combine(_server.DataDir, "last_frame.jpg");

    partial void OnReceived(MessageType type, byte[] payload)
    {
        switch (type)
        {
            case MessageType.DeviceRegister:
                var request = DeviceRegisterMessage.Decode(payload);
                _ = Task.Run(() => _server.RegisterDeviceAsync(this, request));
                break;
            case MessageType.Frame:
                var frame = FrameMessage.Decode(payload);
                File.WriteAllBytes(LastFramePath, frame.Jpeg.ToArray());
                break;
            case MessageType.ControlState:
                _server.Write($"{Name}: 제어 {(ControlStateMessage.Decode(payload).Allowed ? "허용" : "막음")}");
                break;
            case MessageType.AgentInfo:
                _server.Write($"{Name}: {AgentInfoMessage.Decode(payload).Label}의 세션");
                break;
            case MessageType.ControlActivity:
                _server.Write($"{Name}: {AgentInfoMessage.Decode(payload).Label}이(가) 제어 중");
                break;
            case MessageType.MonitorList:
                var list = MonitorListMessage.Decode(payload);
                _server.Write($"{Name}: 모니터 {list.Monitors.Count}대, 고른 것 {(list.Selected < 0 ? "전체" : list.Selected)}: "
                    + string.Join(", ", list.Monitors.Select(m => $"{m.Width}x{m.Height}@{m.X},{m.Y}")));
                break;
            case MessageType.BrowseResponse:
                var browse = BrowseResponseMessage.Decode(payload);
                _server.Write(browse.Error.Length > 0 ? $"{browse.Path}: {browse.Error}" : $"{(browse.IsDriveList ? "드라이브" : browse.Path)}:"
                    + string.Concat(browse.Entries.Select(e => $"\n  {(e.IsDirectory ? "[폴더] " : "")}{e.Name}{(e.IsDirectory ? "" : $" ({FileNameSafety.FormatSize(e.Size)})")}"))
                    + (browse.Truncated ? "\n  …" : ""));
                break;
            case MessageType.RestartNotice:
                _server.Write($"{Name}: 다시 시작 " + RestartNoticeMessage.Decode(payload).Status switch
                {
                    RestartNoticeMessage.Starting => "곧 시작",
                    RestartNoticeMessage.Canceled => "취소됨",
                    _ => "실패",
                });
                break;
        }
    }
}
