using System.Security.Cryptography;

namespace ObvaRio.Shared;

/// <summary>
/// 한 세션의 파일 전송, 양쪽 방향. 받을 때: FileOffer → (받는 사람에게 묻고) FileAccept → FileChunk들을 받는 폴더의
/// 임시 파일에 쓰며 해시 → FileEnd의 SHA-256이 맞으면 안전한, 겹치지 않는 이름으로 옮기고 FileResult. 보낼 때는
/// 그 반대다. FileCancel은 어느 쪽에서나 전송을 멈추고 임시 파일을 지운다.
/// </summary>
public sealed class FileTransferManager : IDisposable
{
    /// <summary>
    /// Each FileChunk carries at most 65,536 bytes. For example, a 200,000-byte file goes as three
    /// full chunks and one of 3,392 bytes.
    /// </summary>
    public const int ChunkSize = 64 * 1024;
    /// <summary>
    /// SendAsync refuses a local file longer than 4 × 1024³ = 4,294,967,296 bytes.
    /// </summary>
    public const long MaxFileSize = 4L * 1024 * 1024 * 1024;
    private static readonly TimeSpan NotifyGap = TimeSpan.FromMilliseconds(200);
    /// <summary>이쪽이 보내는 전송의 첫 번호 앞. 상대도 같은 번호를 쓸 수 있어, 전송은 번호와 방향으로 찾는다.</summary>
    private const uint OwnIdBase = 0x8000_0000;

    private readonly Func<MessageType, byte[], Task> _send;
    private readonly string _receiveFolder;
    private readonly Func<IncomingFileOffer, Task<bool>> _askAccept;
    private readonly Dictionary<(uint Id, TransferDirection Direction), FileTransfer> _transfers = [];
    private uint _nextId = OwnIdBase;

    /// <param name="send">세션에 메시지를 보낸다.</param>
    /// <param name="receiveFolder">받은 파일을 둘 폴더.</param>
    /// <param name="askAccept">받을지 묻는다(프로그램의 창).</param>
    public FileTransferManager(Func<MessageType, byte[], Task> send, string receiveFolder, Func<IncomingFileOffer, Task<bool>> askAccept)
    {
        _send = send;
        _receiveFolder = receiveFolder;
        _askAccept = askAccept;
    }

    /// <summary>전송의 상태나 진행이 바뀌었다(진행은 NotifyGap마다 한 번).</summary>
    public event Action<FileTransfer>? Changed;

    public IReadOnlyList<FileTransfer> Transfers { get { lock (_transfers) return _transfers.Values.ToArray(); } }

    /// <summary>파일 메시지면 처리하고 true. 받기 순서(쓰기·해시)는 부른 쪽의 메시지 순서를 따른다.</summary>
    public async Task<bool> HandleAsync(MessageType type, byte[] payload)
    {
        switch (type)
        {
            case MessageType.FileOffer:
                var offer = FileOfferMessage.Decode(payload);
                // Asking may take the customer a while; the session goes on meanwhile.
                _ = Task.Run(() => OfferedAsync(offer));
                return true;
            case MessageType.FileChunk:
                var chunk = FileChunkMessage.Decode(payload);
                // This is awaited so that chunks are written and hashed in arrival order. A chunk
                // for an unknown id, or for a transfer that is not Transferring, is consumed and
                // dropped.
                if (Find(chunk.Id, TransferDirection.Incoming) is { State: TransferState.Transferring } receiving)
                    await WriteChunkAsync(receiving, chunk.Data);
                return true;
            case MessageType.FileEnd:
                var end = FileEndMessage.Decode(payload);
                if (Find(end.Id, TransferDirection.Incoming) is { State: TransferState.Transferring } ending)
                    await FinishAsync(ending, end.Sha256);
                return true;
            case MessageType.FileAccept:
                var accept = FileFlagMessage.Decode(payload);
                // TrySetResult is used so that a repeated FileAccept, or one arriving after Stop
                // has already answered false, changes nothing.
                Find(accept.Id, TransferDirection.Outgoing)?.Accepted.TrySetResult(accept.Flag);
                return true;
            case MessageType.FileResult:
                var result = FileFlagMessage.Decode(payload);
                Find(result.Id, TransferDirection.Outgoing)?.Verified.TrySetResult(result.Flag);
                return true;
            case MessageType.FileCancel:
                // The message names no direction: the incoming transfer first, then the outgoing one, whichever still runs.
                var cancelId = FileFlagMessage.Decode(payload).Id;
                if (new[] { Find(cancelId, TransferDirection.Incoming), Find(cancelId, TransferDirection.Outgoing) }
                        .FirstOrDefault(t => t is { IsFinished: false }) is { } cancelled)
                    Stop(cancelled, TransferState.Cancelled, "상대가 취소했습니다");
                return true;
            default:
                return false;
        }
    }

    /// <summary>이쪽에서 파일을 보낸다. 상대가 받아 확인할 때까지 기다리고 끝난 전송을 돌려준다.</summary>
    public async Task<FileTransfer> SendAsync(string path)
    {
        var info = new FileInfo(path);
        FileTransfer transfer;
        lock (_transfers)
        {
            // The transfer is registered before the size check, so a refused file still shows up
            // in Transfers and ends Failed.
            transfer = new FileTransfer(++_nextId, TransferDirection.Outgoing, info.Name, info.Length) { LocalPath = info.FullName };
            _transfers[(transfer.Id, TransferDirection.Outgoing)] = transfer;
        }
        try
        {
            if (info.Length > MaxFileSize) throw new IOException("4GB보다 큰 파일은 보낼 수 없습니다");
            // FileShare.Read keeps other writers out while the file is read, hashed and sent.
            await using var file = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            Update(transfer, TransferState.Waiting, "상대가 받기를 기다리는 중", force: true);
            await _send(MessageType.FileOffer, new FileOfferMessage(transfer.Id, info.Length, info.Name).Encode());
            // Cancel cancels this token, which throws and is caught below. It also sets Accepted
            // to false.
            if (!await transfer.Accepted.Task.WaitAsync(transfer.Cts.Token))
            {
                Update(transfer, TransferState.Rejected, "상대가 받지 않았습니다", force: true);
                return transfer;
            }
            Update(transfer, TransferState.Transferring, "보내는 중", force: true);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[ChunkSize];
            int read;
            while ((read = await file.ReadAsync(buffer, transfer.Cts.Token)) > 0)
            {
                hash.AppendData(buffer, 0, read);
                await _send(MessageType.FileChunk, new FileChunkMessage(transfer.Id, new ArraySegment<byte>(buffer, 0, read)).Encode());
                transfer.Transferred += read;
                Update(transfer, TransferState.Transferring, "보내는 중");
            }
            // A cancel that lands after the last chunk must not be followed by FileEnd.
            transfer.Cts.Token.ThrowIfCancellationRequested();
            await _send(MessageType.FileEnd, new FileEndMessage(transfer.Id, hash.GetHashAndReset()).Encode());
            var verified = await transfer.Verified.Task.WaitAsync(transfer.Cts.Token);
            // Stop also completes Verified with false. In that case Update leaves the Cancelled or
            // Failed state as it is.
            Update(transfer, verified ? TransferState.Completed : TransferState.Failed,
                verified ? "보냈습니다" : "상대가 받은 파일이 보낸 것과 다릅니다", force: true);
        }
        catch (OperationCanceledException) when (transfer.Cts.IsCancellationRequested) { }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A Cancel that already finished the transfer keeps its state. tell makes the peer
            // drop its side.
            if (!transfer.IsFinished) Stop(transfer, TransferState.Failed, "보내지 못했습니다: " + e.Message, tell: true);
        }
        return transfer;
    }

    /// <summary>사용자가 전송을 취소한다. 상대에게 FileCancel을 보낸다.</summary>
    public void Cancel(FileTransfer transfer)
    {
        if (transfer.IsFinished) return;
        Stop(transfer, TransferState.Cancelled, "취소했습니다", tell: true);
    }

    private async Task OfferedAsync(FileOfferMessage offer)
    {
        // The peer's name is made safe before it is stored, shown or used for the temp file. The
        // peer's id is kept as it came.
        var transfer = new FileTransfer(offer.Id, TransferDirection.Incoming, FileNameSafety.MakeSafe(offer.FileName), offer.Size);
        lock (_transfers)
        {
            // An id that is already in use cannot be told apart from the other transfer, so it is refused.
            if (!_transfers.TryAdd((offer.Id, TransferDirection.Incoming), transfer))
            {
                // This is not awaited, because await cannot be used inside lock. The transfer
                // already under this id is left alone.
                _ = _send(MessageType.FileAccept, new FileFlagMessage(offer.Id, false).Encode());
                return;
            }
        }
        Update(transfer, TransferState.Waiting, "받을지 묻는 중", force: true);
        bool accepted;
        try
        {
            accepted = await _askAccept(new IncomingFileOffer(transfer.FileName, offer.Size, FileNameSafety.LooksExecutable(transfer.FileName), offer.Id));
            // The peer may cancel while the question is open, since FileCancel finds this Waiting
            // transfer. No temp file is then made.
            if (accepted && !transfer.IsFinished)
            {
                Directory.CreateDirectory(_receiveFolder);
                transfer.ReservedRoot = _receiveFolder;
                // For a.txt the temp name is ".a.txt.<32 hex digits>.part". CreateNew throws
                // rather than overwrite an existing file.
                transfer.TempPath = Path.Combine(_receiveFolder, $".{transfer.FileName}.{Guid.NewGuid():N}.part");
                transfer.Stream = new FileStream(transfer.TempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                transfer.Hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Stop(transfer, TransferState.Failed, "받을 파일을 만들지 못했습니다: " + e.Message, tell: true);
            return;
        }
        if (transfer.IsFinished) return;
        if (!accepted)
        {
            Update(transfer, TransferState.Rejected, "받지 않았습니다", force: true);
            await _send(MessageType.FileAccept, new FileFlagMessage(offer.Id, false).Encode());
            return;
        }
        // Transferring is set before FileAccept goes out, because HandleAsync drops chunks for a
        // transfer in any other state.
        Update(transfer, TransferState.Transferring, "받는 중", force: true);
        await _send(MessageType.FileAccept, new FileFlagMessage(offer.Id, true).Encode());
    }

    private async Task WriteChunkAsync(FileTransfer transfer, ArraySegment<byte> data)
    {
        // This is checked before writing, so the temp file never grows past the offered size. For
        // example, with Size 100 and 90 bytes received, a 20-byte chunk is refused.
        if (transfer.ReceivedBytes + data.Count > transfer.Size)
        {
            Stop(transfer, TransferState.Failed, "알린 크기보다 많이 왔습니다", tell: true);
            return;
        }
        try
        {
            await transfer.Stream!.WriteAsync(data);
            transfer.Hash!.AppendData(data);
            transfer.ReceivedBytes += data.Count;
            transfer.Transferred = transfer.ReceivedBytes;
            Update(transfer, TransferState.Transferring, "받는 중");
        }
        catch (IOException e) { Stop(transfer, TransferState.Failed, "쓰지 못했습니다: " + e.Message, tell: true); }
    }

    /// <summary>해시와 크기가 맞으면 겹치지 않는 이름으로 옮겨 Completed, 아니면 임시 파일을 지우고 Failed.</summary>
    private async Task FinishAsync(FileTransfer transfer, byte[] sha256)
    {
        // Size is compared first. FixedTimeEquals also gives false when the peer's hash has a
        // different length.
        var ok = transfer.ReceivedBytes == transfer.Size
            && CryptographicOperations.FixedTimeEquals(transfer.Hash!.GetHashAndReset(), sha256);
        if (!ok)
        {
            // No FileCancel is sent here. The peer learns the outcome from FileResult false.
            Stop(transfer, TransferState.Failed, "받은 파일이 보낸 것과 달라 지웠습니다");
            await _send(MessageType.FileResult, new FileFlagMessage(transfer.Id, false).Encode());
            return;
        }
        try
        {
            // The temp file was opened with FileShare.None and must be closed before File.Move can
            // take it.
            await transfer.Stream!.DisposeAsync();
            transfer.Stream = null;
            transfer.Hash!.Dispose();
            // The lock is held from choosing the name to the move, so two transfers finishing
            // together cannot both take the same name.
            lock (_transfers)
            {
                var final = FileNameSafety.UniquePath(transfer.ReservedRoot!, transfer.FileName);
                File.Move(transfer.TempPath!, final);
                transfer.LocalPath = final;
            }
            // TempPath is cleared so that no later Stop deletes the saved file.
            transfer.TempPath = null;
            Update(transfer, TransferState.Completed, "받았습니다", force: true);
            await _send(MessageType.FileResult, new FileFlagMessage(transfer.Id, true).Encode());
        }
        catch (IOException e)
        {
            // TempPath is still set when the move failed, so Stop deletes the temp file.
            Stop(transfer, TransferState.Failed, "저장하지 못했습니다: " + e.Message);
            await _send(MessageType.FileResult, new FileFlagMessage(transfer.Id, false).Encode());
        }
    }

    private FileTransfer? Find(uint id, TransferDirection direction)
    {
        lock (_transfers)
            return _transfers.GetValueOrDefault((id, direction));
    }

    /// <summary>전송을 끝낸다: 멈추고, 임시 파일을 지우고, tell이면 상대에게 FileCancel을 보낸다.</summary>
    private void Stop(FileTransfer transfer, TransferState state, string message, bool tell = false)
    {
        // The check and the set happen under the transfer's lock, so only one caller runs the
        // teardown below.
        lock (transfer)
        {
            if (transfer.IsFinished) return;
            transfer.State = state;
        }
        transfer.Cts.Cancel();
        // These release waits that do not observe the token.
        transfer.Accepted.TrySetResult(false);
        transfer.Verified.TrySetResult(false);
        transfer.Stream?.Dispose();
        transfer.Stream = null;
        transfer.Hash?.Dispose();
        if (transfer.TempPath is { } temp)
        {
            try { File.Delete(temp); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            transfer.TempPath = null;
        }
        Update(transfer, state, message, force: true);
        // Stop is synchronous, so this send is not awaited. The receiver reads only the id, not
        // the flag.
        if (tell) _ = _send(MessageType.FileCancel, new FileFlagMessage(transfer.Id, false).Encode());
    }

    private void Update(FileTransfer transfer, TransferState state, string message, bool force = false)
    {
        // A finished transfer keeps its end; a late step of the sending loop cannot revive it.
        if (transfer.IsFinished && state != transfer.State) return;
        transfer.State = state;
        transfer.Message = message;
        var now = Environment.TickCount64;
        // For example, with the last notice at 1,000 ms, progress at 1,150 ms is skipped and
        // progress at 1,250 ms is notified. State and Message are updated either way.
        if (!force && now - transfer.LastNotify < NotifyGap.TotalMilliseconds) return;
        transfer.LastNotify = now;
        Changed?.Invoke(transfer);
    }

    /// <summary>세션이 끝나면 남은 전송을 멈추고 임시 파일을 지운다.</summary>
    public void Dispose()
    {
        // This iterates a snapshot, so Stop runs without _transfers locked. No FileCancel is sent.
        foreach (var transfer in Transfers)
            if (!transfer.IsFinished) Stop(transfer, TransferState.Cancelled, "연결이 끊겼습니다");
    }
}
