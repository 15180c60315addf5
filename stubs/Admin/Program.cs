// Stand-in for the counselor's admin program (another program, not in this repo): the command line.
using ObvaRio.Admin;
using ObvaRio.Shared;

// 사용법: ObvaRio.Admin [--data 폴더] [--port 7700 | --relay 호스트:포트] [--agent 1]
var dataDir = Path.Combine(Environment.CurrentDirectory, "admin-data");
var port = Protocol.DefaultPort;
string? relay = null;
var agent = 1;
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--data" when i + 1 < args.Length: dataDir = args[++i]; break;
        case "--port" when i + 1 < args.Length: port = int.Parse(args[++i]); break;
        case "--relay" when i + 1 < args.Length: relay = args[++i]; break;
        case "--agent" when i + 1 < args.Length: agent = int.Parse(args[++i]); break;
        default:
            Console.Error.WriteLine("사용법: ObvaRio.Admin [--data 폴더] [--port 7700 | --relay 호스트:포트] [--agent 1]");
            return 2;
    }
}

using var server = new AdminServer(dataDir, agent);
server.Log += Console.WriteLine;
Console.WriteLine("보안 코드: " + server.SecurityCode);
Console.WriteLine("접속 키: " + server.AccessKey);
if (relay is not null)
{
    if (!RelayAddress.TryParse(relay, out var relayHost, out var relayPort) || !await server.HostInRelayAsync(relayHost, relayPort))
    {
        Console.Error.WriteLine("중계 서버의 방에서 기다리지 못했습니다: " + relay);
        return 1;
    }
    Console.WriteLine($"중계 서버 {relay}의 방 {server.Room}에서 기다립니다");
}
else
{
    Console.WriteLine($"127.0.0.1:{server.ListenDirect(port)}에서 기다립니다");
}
Console.WriteLine("명령: " + AdminCommands.Help);

while (Console.ReadLine() is { } line)
{
    if (line.Trim() == "quit") break;
    if (line.StartsWith("call ", StringComparison.Ordinal))
    {
        try
        {
            var status = await server.CallAsync(Convert.FromHexString(line[5..].Trim()));
            Console.WriteLine("호출: " + RelayRendezvous.DescribeStatus(status));
        }
        catch (Exception e) when (e is IOException or FormatException or System.Net.Sockets.SocketException) { Console.WriteLine("실패: " + e.Message); }
        continue;
    }
    var session = server.Sessions.LastOrDefault(s => s.Resumable);
    if (session is null)
    {
        Console.WriteLine("연결된 고객이 없습니다");
        continue;
    }
    try { Console.WriteLine(await AdminCommands.RunAsync(session, line)); }
    catch (Exception e) when (e is IOException or ProtocolException or FormatException or ObjectDisposedException
        or ArgumentException or IndexOutOfRangeException or OverflowException)
    {
        Console.WriteLine("실패: " + e.Message);
    }
}
return 0;
