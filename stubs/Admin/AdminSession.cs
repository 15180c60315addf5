// Stand-in for the counselor's admin program (another program, not in this repo): one customer's
// session as the admin sees it.
using System.Threading.Channels;
using ObvaRio.Shared;

namespace ObvaRio.Admin;

/// <summary>
/// 고객 한 명과의 세션. 받은 메시지를 쌓아 두고(테스트와 명령이 꺼내 본다), 연결이 끊기면 재연결을 기다린다.
/// </summary>
public sealed partial class AdminSession
{
    private readonly AdminServer _server;
    private readonly Channel<(MessageType Type, byte[] Payload)> _received = Channel.CreateUnbounded<(MessageType, byte[])>();
    private MessageChannel? _channel;
    private readonly TaskCompletionSource<string> _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal AdminSession(AdminServer server, HelloMessage hello, byte[] secret)
    {
        _server = server;
        Hello = hello;
        Secret = secret;
        ResumeId = AuthCrypto.ResumeId(secret);
        Files = new FileTransferManager((type, payload) => SendAsync(type, payload),
            Path.Combine(server.DataDir, "received"), _ => Task.FromResult(true));
        Files.Changed += t => { if (t.IsFinished) _server.Write($"{Name}: {t.FileName} {t.Message}"); };
    }

    /// <summary>파일 전송. 받은 파일은 데이터 폴더의 received에 둔다(묻지 않고 받는다).</summary>
    public FileTransferManager Files { get; }

    public HelloMessage Hello { get; }
    public int Version => Hello.Version;
    public string Name => $"{Hello.MachineName}/{Hello.UserName}";
    public byte[] Secret { get; }
    public byte[] ResumeId { get; }
    /// <summary>이어 붙인 횟수.</summary>
    public int Resumes { get; private set; }
    /// <summary>끊긴 뒤 아직 끝나지 않았으면 이어 붙일 수 있다.</summary>
    public bool Resumable => !_ended.Task.IsCompleted;
    /// <summary>고객이 Bye로 끝내거나 관리자가 끝내면 그 까닭.</summary>
    public Task<string> Ended => _ended.Task;

    internal async Task RunAsync(MessageChannel channel, CancellationToken ct)
    {
        if (Interlocked.Exchange(ref _channel, channel) is { } old)
        {
            old.Dispose();
            Resumes++;
        }
        using var pinging = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _ = channel.PingAsync(pinging.Token);
        try
        {
            while (true)
            {
                var (type, payload) = await channel.ReceiveAsync(ct);
                if (type == MessageType.Ping) continue;
                if (type == MessageType.Bye)
                {
                    _server.Write($"{Name}: 고객이 연결을 끊었습니다");
                    _ended.TrySetResult("bye");
                    channel.Dispose();
                    return;
                }
                // File messages go through the same manager as the customer's, in arrival order.
                if (!await Files.HandleAsync(type, payload)) OnReceived(type, payload);
                _received.Writer.TryWrite((type, payload));
            }
        }
        finally { pinging.Cancel(); }
    }

    public async Task SendAsync(MessageType type, byte[]? payload = null)
    {
        if (_channel is { } channel) await channel.SendAsync(type, payload);
    }

    /// <summary>그 종류의 다음 메시지. 그 사이의 다른 메시지는 버린다.</summary>
    public async Task<byte[]> ExpectAsync(MessageType type, TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        while (true)
        {
            var (received, payload) = await _received.Reader.ReadAsync(cts.Token);
            if (received == type) return payload;
        }
    }

    /// <summary>관리자가 연결을 끝낸다(Bye).</summary>
    public async Task ByeAsync()
    {
        _ended.TrySetResult("admin");
        try { await SendAsync(MessageType.Bye); }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        _channel?.Dispose();
    }

    /// <summary>Bye 없이 연결만 끊는다(네트워크가 끊긴 것처럼). 고객은 재연결한다.</summary>
    public void Drop() => _channel?.Dispose();

    /// <summary>받은 메시지를 콘솔에 알리거나 저장한다.</summary>
    partial void OnReceived(MessageType type, byte[] payload);
}
