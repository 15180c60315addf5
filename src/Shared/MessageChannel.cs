using System.Buffers.Binary;

namespace ObvaRio.Shared;

/// <summary>
/// 세션 메시지의 틀: 종류 1바이트 + 본문 길이 4바이트(리틀 엔디언) + 본문. 종류를 모르거나 본문이
/// Protocol.MaxPayloadLength를 넘으면 읽지도 보내지도 않는다. 보내기는 여러 곳에서 해도 되고, 받기는 한 곳에서만 한다.
/// </summary>
public sealed class MessageChannel : IDisposable
{
    private readonly Stream _stream;
    private readonly SemaphoreSlim _write = new(1, 1);
    private readonly byte[] _head = new byte[5];

    public MessageChannel(Stream stream) => _stream = stream;

    public async Task SendAsync(MessageType type, byte[]? payload = null, CancellationToken ct = default)
    {
        payload ??= [];
        var max = Protocol.MaxPayloadLength(type);
        if (max < 0 || payload.Length > max)
            throw new ProtocolException("보낼 메시지가 올바르지 않습니다");
        var frame = new byte[5 + payload.Length];
        frame[0] = (byte)type;
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(1), payload.Length);
        payload.CopyTo(frame, 5);
        await _write.WaitAsync(ct);
        try
        {
            await _stream.WriteAsync(frame, ct);
            await _stream.FlushAsync(ct);
        }
        finally { _write.Release(); }
    }

    public async Task<(MessageType Type, byte[] Payload)> ReceiveAsync(CancellationToken ct = default)
    {
        await _stream.ReadExactlyAsync(_head, ct);
        var type = (MessageType)_head[0];
        var length = BinaryPrimitives.ReadInt32LittleEndian(_head.AsSpan(1));
        var max = Protocol.MaxPayloadLength(type);
        // The length is checked before anything is allocated, so a hostile length costs nothing.
        if (max < 0) throw new ProtocolException("알 수 없는 메시지");
        if (length < 0 || length > max) throw new ProtocolException("메시지가 너무 깁니다");
        var payload = new byte[length];
        await _stream.ReadExactlyAsync(payload, ct);
        return (type, payload);
    }

    /// <summary>조용한 연결이 IdleTimeout으로 끊기지 않도록 PingInterval마다 Ping을 보낸다. 끊기거나 취소되면 끝난다.</summary>
    public async Task PingAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                await Task.Delay(Protocol.PingInterval, ct);
                await SendAsync(MessageType.Ping, null, ct);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or ObjectDisposedException) { }
    }

    public void Dispose() => _stream.Dispose();
}
