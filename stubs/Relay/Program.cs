// Stand-in for the relay server (another program, not in this repo): the command line.
using ObvaRio.Relay;
using ObvaRio.Shared;

// 사용법: ObvaRio.Relay [--port 7700] [--data 폴더] [--password 비밀번호] [--standby]
var port = RelayAddress.DefaultPort;
var dataDir = Path.Combine(Environment.CurrentDirectory, "relay-data");
var password = Environment.GetEnvironmentVariable("OBVARIO_RELAY_PASSWORD") ?? "";
var standby = false;
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port" when i + 1 < args.Length: port = int.Parse(args[++i]); break;
        case "--data" when i + 1 < args.Length: dataDir = args[++i]; break;
        case "--password" when i + 1 < args.Length: password = args[++i]; break;
        case "--standby": standby = true; break;
        default:
            Console.Error.WriteLine("사용법: ObvaRio.Relay [--port 7700] [--data 폴더] [--password 비밀번호] [--standby]");
            return 2;
    }
}
if (password.Length == 0)
{
    Console.Error.WriteLine("운영사 키 비밀번호를 --password 또는 OBVARIO_RELAY_PASSWORD로 주세요.");
    return 2;
}

Directory.CreateDirectory(dataDir);
RelayData data;
try { data = new RelayData(dataDir, password); }
catch (System.Security.Cryptography.CryptographicException)
{
    Console.Error.WriteLine("이 비밀번호로는 operator.pem을 열 수 없습니다.");
    return 2;
}
using var server = new RelayServer(data, port, standby);
Console.WriteLine($"중계 서버 대역: 127.0.0.1:{server.Port}{(standby ? " (대기)" : "")}, 데이터 {Path.GetFullPath(dataDir)}");
Console.Write("운영사 공개키: " + RelayIdentityFactory.OperatorPubLine(data.OperatorKey));
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
