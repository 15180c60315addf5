/*
 * Downloads updates from a relay over a small TCP protocol. OpenAsync connects, sends the
 * rendezvous header and a 9-byte request (opcode plus start offset), then checks a one-byte
 * status. FetchManifestAsync reads a presence byte, then a length-prefixed manifest and signature,
 * all under one 20 s deadline. DownloadAsync resumes from the length of the partial file, checks
 * the server's file size against the expected one, and appends the rest. HashFileAsync gives the
 * lowercase hex SHA-256 for comparing the result.
 */
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using ObvaRio.Shared;
using ObvaRio.Win7;

namespace ObvaRio.Shared;

/// <summary>
/// 자동 업데이트 다운로드. 중계 서버에서 매니페스트와 그 서명, 업데이트 파일을 받는다.
///
/// 다운로드는 부분 파일에서 이어받는다(연결이 끊겨도 처음부터 받지 않음). 부분 파일이 기대 크기보다 크면 비운다.
/// </summary>
public static class UpdateDownloader
{
    public const byte OpManifest = 1;
    public const byte OpPackage = 2;
    /// <summary>
    /// This deadline covers the connect and handshake. For the manifest it covers the whole
    /// exchange.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);

    /// <summary>매니페스트와 그 서명. 서버에 없으면 null.</summary>
    public static async Task<(byte[] Manifest, byte[] Signature)?> FetchManifestAsync(string host, int port, string product,
        CancellationToken ct)
    {
        using var tcp = new TcpClient { NoDelay = true };
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(ConnectTimeout);
        var net = await OpenAsync(tcp, host, port, product, OpManifest, 0, timeout.Token);

        var head = new byte[4];
        // Any presence byte other than 1 means the server has no manifest.
        if (!await ReadPresentAsync(net, timeout.Token))
            return null;
        await net.ReadExactlyAsync(head, timeout.Token);
        // The unsigned length is clamped to int.MaxValue so a huge value can't turn negative. Only
        // 1 to 4096 bytes are then accepted.
        int len = (int)Math.Min(BitConverter.ToUInt32(head), int.MaxValue);
        if (len > 4096 || len == 0)
            throw new ProtocolException("업데이트 정보가 올바르지 않습니다.");
        var manifest = new byte[len];
        await net.ReadExactlyAsync(manifest, timeout.Token);

        // The first two bytes of head are reused for the 16-bit signature length, which must be 1
        // to 256.
        await net.ReadExactlyAsync(head.AsMemory(0, 2), timeout.Token);
        int sigLen = BitConverter.ToUInt16(head, 0);
        if (sigLen > 256 || sigLen == 0)
            throw new ProtocolException("업데이트 서명이 올바르지 않습니다.");
        var signature = new byte[sigLen];
        await net.ReadExactlyAsync(signature, timeout.Token);
        return (manifest, signature);
    }

    /// <summary>path에 expectedSize 바이트가 될 때까지 이어받는다. progress는 실제로 받은 총 바이트(이어받기 포함). 서버의 파일
    /// 크기가 expectedSize와 다르면 ProtocolException.</summary>
    public static async Task DownloadAsync(string host, int port, string product,
        string path, long expectedSize, Action<long>? progress, CancellationToken ct)
    {
        // Resuming starts at the file's current length. For example, 307,200 bytes already on disk
        // makes the request start at byte 307,200.
        long offset = File.Exists(path) ? new FileInfo(path).Length : 0;
        if (offset > expectedSize)
        {
            File.Delete(path);
            offset = 0;
        }
        if (offset == expectedSize)
            return;

        using var tcp = new TcpClient { NoDelay = true };
        NetworkStream net;
        // The handshake timeout is disposed at the end of this block, so it can't cancel the long
        // transfer that follows.
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            timeout.CancelAfter(ConnectTimeout);
            net = await OpenAsync(tcp, host, port, product, OpPackage, offset, timeout.Token);
            if (!await ReadPresentAsync(net, timeout.Token))
                throw new ProtocolException("중계 서버에 업데이트 파일이 없습니다.");
            // 서버에 저장된 파일 크기
            var head = new byte[8];
            await net.ReadExactlyAsync(head, timeout.Token);
            if (BitConverter.ToInt64(head) != expectedSize)
                throw new ProtocolException("업데이트 파일 크기가 버전 정보와 다릅니다. (업로드 중일 수 있음)");
        }

        // 청크를 읽으며 이어받기 파일에 덧붙인다.
        await using var file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.None);
        // The buffer is 64 KiB.
        var buffer = new byte[64 * 1024];
        while (offset < expectedSize)
        {
            // 전체 시한이 아니라 유휴 시한: 청크를 읽을 때마다 새로 잡는다.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(30));
            // The read size is capped at the bytes still missing. With 10,000 left, at most 10,000
            // are read, so the file never grows past expectedSize.
            int read = await net.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, expectedSize - offset)), deadline.Token);
            if (read == 0)
                throw new IOException("업데이트 파일을 받다가 연결이 끊겼습니다.");
            await file.WriteAsync(buffer.AsMemory(0, read), ct);
            offset += read;
            // progress gets the running total, including bytes resumed from disk.
            progress?.Invoke(offset);
        }
    }

    private static async Task<NetworkStream> OpenAsync(TcpClient tcp, string host, int port, string product,
        byte op, long offset, CancellationToken ct)
    {
        await tcp.ConnectAsync(host, port, ct);
        var net = tcp.GetStream();
        await net.WriteAsync(RelayRendezvous.EncodeHeader(8, product), ct);
        var request = new byte[9];
        request[0] = op;
        // Bytes 1 to 8 carry the offset in BitConverter's native byte order. It is 0 for the
        // manifest request.
        BitConverter.TryWriteBytes(request.AsSpan(1), offset);
        await net.WriteAsync(request, ct);
        await net.FlushAsync(ct);

        // 상태 바이트: 0이면 정상, 3이면 중계 서버가 자동 업데이트를 지원하지 않는다.
        var status = new byte[1];
        await net.ReadExactlyAsync(status, ct);
        // Status 3 gets its own message. Other nonzero codes use the relay's shared description.
        if (status[0] != 0)
            throw new ProtocolException(status[0] == 3
                ? "중계 서버가 자동 업데이트를 지원하지 않습니다. (중계 서버를 새 버전으로 다시 빌드해 주세요)"
                : RelayRendezvous.DescribeStatus(status[0]));
        return net;
    }

    private static async Task<bool> ReadPresentAsync(NetworkStream net, CancellationToken ct)
    {
        var b = new byte[1];
        await net.ReadExactlyAsync(b, ct);
        return b[0] == 1;
    }

    public static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        await using var file = File.OpenRead(path);
        var hash = await Win7Compat.Sha256HashDataAsync(file, ct);
        // The hash is returned as lowercase hex.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
