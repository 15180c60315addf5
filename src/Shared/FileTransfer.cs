using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ObvaRio.Shared;

/// <summary>한 번의 1:1 파일 전송. 진행 정보와 취소 제어를 담는다.</summary>
public sealed class FileTransfer
{
    internal FileTransfer(uint id, TransferDirection direction, string fileName, long size)
    {
        Id = id;
        Direction = direction;
        FileName = fileName;
        Size = size;
    }

    public uint Id { get; }
    public TransferDirection Direction { get; }
    public string FileName { get; }
    public long Size { get; }
    public long Transferred { get; internal set; }
    public TransferState State { get; internal set; }
    public string Message { get; internal set; } = "";
    public string? LocalPath { get; internal set; }
    /// <summary>
    /// This relies on enum order. Every terminal state must come at or after Completed, or finished
    /// transfers would still look cancellable.
    /// </summary>
    public bool IsFinished => State >= TransferState.Completed;

    internal readonly CancellationTokenSource Cts = new();
    /// <summary>
    /// Continuations run asynchronously, so completing these from a network or UI thread never runs
    /// the awaiting code inline on that thread.
    /// </summary>
    internal readonly TaskCompletionSource<bool> Accepted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal readonly TaskCompletionSource<bool> Verified = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal FileStream? Stream;
    internal IncrementalHash? Hash;
    internal string? TempPath;
    internal long LastNotify;
    internal long ReceivedBytes;
    internal string? ReservedRoot;
}
