// Stand-in for the counselor's admin program (another program, not in this repo): the commands
// typed on its standard input.
namespace ObvaRio.Admin;

/// <summary>콘솔 명령 한 줄을 세션에 보낸다.</summary>
public static class AdminCommands
{
    public const string Help = "bye, drop, quit";

    public static async Task<string> RunAsync(AdminSession session, string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words.FirstOrDefault())
        {
            case "bye":
                await session.ByeAsync();
                return "연결을 끝냈습니다";
            case "drop":
                session.Drop();
                return "연결만 끊었습니다 (고객이 다시 연결합니다)";
            default:
                return "모르는 명령입니다. " + Help;
        }
    }
}
