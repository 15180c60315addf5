// Stand-in for the counselor's admin program (another program, not in this repo): the commands
// typed on its standard input.
using ObvaRio.Shared;

namespace ObvaRio.Admin;

/// <summary>콘솔 명령 한 줄을 세션에 보낸다. 좌표는 화면 영역 안의 0..65535다.</summary>
public static class AdminCommands
{
    public const string Help = "bye, drop, stream [fps] [quality], stop, move x y, click [left|right|middle] x y, "
        + "key vk, draw x y x y..., clear, monitor n|all, restart, cad, send 경로, browse [경로], pull 경로, remove, call PC번호";

    public static async Task<string> RunAsync(AdminSession session, string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        ushort At(int i) => ushort.Parse(words[i]);
        switch (words.FirstOrDefault())
        {
            case "bye":
                await session.ByeAsync();
                return "연결을 끝냈습니다";
            case "drop":
                session.Drop();
                return "연결만 끊었습니다 (고객이 다시 연결합니다)";
            case "stream":
                await session.SendAsync(MessageType.StartStream, new StartStreamMessage(
                    words.Length > 1 ? int.Parse(words[1]) : 5, words.Length > 2 ? int.Parse(words[2]) : 60).Encode());
                return "화면을 받습니다: " + session.LastFramePath;
            case "stop":
                await session.SendAsync(MessageType.StopStream);
                return "화면 받기를 멈췄습니다";
            case "move":
                await session.SendAsync(MessageType.MouseMove, new MouseMoveMessage(At(1), At(2)).Encode());
                return "움직였습니다";
            case "click":
                var kind = words.Length > 3 ? Enum.Parse<MouseButtonKind>(words[1], ignoreCase: true) : MouseButtonKind.Left;
                var (x, y) = words.Length > 3 ? (At(2), At(3)) : (At(1), At(2));
                await session.SendAsync(MessageType.MouseButton, new MouseButtonMessage(kind, true, x, y).Encode());
                await session.SendAsync(MessageType.MouseButton, new MouseButtonMessage(kind, false, x, y).Encode());
                return "눌렀습니다";
            case "key":
                var vk = ushort.Parse(words[1]);
                await session.SendAsync(MessageType.Key, new KeyMessage(vk, true, false).Encode());
                await session.SendAsync(MessageType.Key, new KeyMessage(vk, false, false).Encode());
                return "키를 눌렀습니다";
            case "draw":
                var points = Enumerable.Range(0, (words.Length - 1) / 2).Select(i => (At(1 + 2 * i), At(2 + 2 * i))).ToArray();
                await session.SendAsync(MessageType.DrawStroke, new DrawStrokeMessage(0, true, points).Encode());
                return "그렸습니다";
            case "clear":
                await session.SendAsync(MessageType.DrawClear);
                return "그림을 지웠습니다";
            case "monitor":
                await session.SendAsync(MessageType.SelectMonitor, new SelectMonitorMessage(words[1] == "all" ? -1 : int.Parse(words[1])).Encode());
                return "모니터를 골랐습니다";
            case "restart":
                await session.SendAsync(MessageType.RestartRequest);
                return "다시 시작을 부탁했습니다";
            case "cad":
                await session.SendAsync(MessageType.SecureAttention);
                return "Ctrl+Alt+Del을 보냈습니다";
            case "send":
                var path = line.Trim()[4..].Trim();
                _ = Task.Run(() => session.Files.SendAsync(path));
                return "보냅니다: " + path;
            case "browse":
                await session.SendAsync(MessageType.BrowseRequest, new BrowseRequestMessage(line.Trim()[6..].Trim()).Encode());
                return "폴더를 물었습니다";
            case "pull":
                await session.SendAsync(MessageType.PullRequest, new PullRequestMessage(line.Trim()[4..].Trim()).Encode());
                return "파일을 가져옵니다";
            case "remove":
                await session.SendAsync(MessageType.DeviceRemove);
                return "고정 등록을 지우라고 했습니다";
            default:
                return "모르는 명령입니다. " + Help;
        }
    }
}
