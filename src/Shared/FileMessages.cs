using System;
using System.Runtime.Versioning;

namespace ObvaRio.Shared;

/// <summary>
/// 파일 전송 제안.
/// </summary>
/// <param name="Id">전송 고유 ID</param>
/// <param name="Size">파일 크기(바이트)</param>
/// <param name="FileName">기본 파일명</param>
public sealed record FileOfferMessage(uint Id, long Size, string FileName)
{
    public byte[] Encode()
        => new PayloadWriter().U32(Id).I64(Size).String(FileName, 255).ToArray();

    public static FileOfferMessage Decode(byte[] payload)
    {
        var r = new PayloadReader(payload);
        // The file name is capped at 255 by both the writer and the reader, so a name accepted
        // here stays within the same limit Encode uses.
        var msg = new FileOfferMessage(r.U32(), r.I64(), r.String(255));
        r.End();
        // The accepted range is 0 through 4294967296 inclusive, which is exactly 4 GiB; a negative
        // size or anything larger is refused.
        if (msg.Size is < 0 or > 4294967296L)
        {
            throw new ProtocolException("파일 크기가 잘못되었습니다");
        }
        return msg;
    }
}

/// <summary>제안 예/아니오(서버→클라이언트). 수락=1.</summary>
public sealed record FileFlagMessage(uint Id, bool Flag)
{
    public byte[] Encode()
        => new PayloadWriter().U32(Id).Bool(Flag).ToArray();

    public static FileFlagMessage Decode(byte[] payload)
    {
        var r = new PayloadReader(payload);
        var msg = new FileFlagMessage(r.U32(), r.Bool());
        r.End();
        return msg;
    }
}

/// <summary>파일 청크 — 발급 ID 바인딩은 상위층 소관.</summary>
public sealed record FileChunkMessage(uint Id, ArraySegment<byte> Data)
{
    public byte[] Encode() => new PayloadWriter().U32(Id).Bytes(Data).ToArray();

    /// <summary>
    /// Unlike the other messages, this one has no End check, because Rest takes every remaining
    /// byte as the chunk data, and an empty chunk is allowed.
    /// </summary>
    public static FileChunkMessage Decode(byte[] payload)
    {
        var r = new PayloadReader(payload);
        return new FileChunkMessage(r.U32(), r.Rest());
    }
}

/// <summary>파일 끝 — 무결성 바인딩용.</summary>
public sealed record FileEndMessage(uint Id, byte[] Sha256)
{
    public byte[] Encode()
        => new PayloadWriter().U32(Id).Bytes(Sha256).ToArray();

    public static FileEndMessage Decode(byte[] payload)
    {
        var r = new PayloadReader(payload);
        // The hash must be exactly 32 bytes, which is the length of a SHA-256 digest.
        var msg = new FileEndMessage(r.U32(), r.Bytes(32));
        r.End();
        return msg;
    }
}

/// <summary>운영자 폴더 조회.</summary>
/// <param name="Path">조회할 서버 경로</param>
public sealed record BrowseRequestMessage(string Path)
{
    public byte[] Encode()
        => new PayloadWriter().RawString(Path, 8192).ToArray();

    public static BrowseRequestMessage Decode(byte[] payload)
    {
        var r = new PayloadReader(payload);
        // The 8192 path limit matches the one in Encode, so a path that encodes successfully will
        // also decode.
        var msg = new BrowseRequestMessage(r.RawString(8192));
        r.End();
        return msg;
    }
}

public sealed record PullRequestMessage(string Path)
{
    public byte[] Encode()
        => new PayloadWriter().RawString(Path, 8192).ToArray();

    public static PullRequestMessage Decode(byte[] payload)
    {
        var r = new PayloadReader(payload);
        var msg = new PullRequestMessage(r.RawString(8192));
        r.End();
        return msg;
    }
}

/// <summary>폴더 조회 항목.</summary>
public sealed record BrowseEntry(string Name, bool IsDirectory, long Size);

/// <summary>폴더 조회 결과. 경로가 비어 있고 IsDriveList면 맨 위 드라이브 목록이다.</summary>
public sealed record BrowseResponseMessage(string Path, bool IsDriveList, bool Truncated, string Error,
    IReadOnlyList<BrowseEntry> Entries)
{
    /// <summary>오류 글은 잘라서 보낸다.</summary>
    public const int MaxErrorLength = 200;

    public byte[] Encode()
    {
        if (Entries.Count > Protocol.MaxBrowseEntries) throw new ProtocolException("폴더 항목이 너무 많습니다");
        var w = new PayloadWriter().RawString(Path, Protocol.MaxPathBytes).Bool(IsDriveList).Bool(Truncated)
            .String(Error, MaxErrorLength).U16((ushort)Entries.Count);
        foreach (var e in Entries) w.RawString(e.Name, Protocol.MaxNameBytes).Bool(e.IsDirectory).I64(e.Size);
        var payload = w.ToArray();
        if (payload.Length > Protocol.MaxBrowsePayload) throw new ProtocolException("폴더 목록이 너무 큽니다");
        return payload;
    }

    public static BrowseResponseMessage Decode(byte[] payload)
    {
        if (payload.Length > Protocol.MaxBrowsePayload) throw new ProtocolException("폴더 목록이 너무 큽니다");
        var r = new PayloadReader(payload);
        var path = r.RawString(Protocol.MaxPathBytes);
        var isDriveList = r.Bool();
        var truncated = r.Bool();
        var error = r.String(MaxErrorLength);
        var count = r.U16();
        if (count > Protocol.MaxBrowseEntries) throw new ProtocolException("폴더 항목이 너무 많습니다");
        var entries = new List<BrowseEntry>(count);
        for (var i = 0; i < count; i++)
        {
            var entry = new BrowseEntry(r.RawString(Protocol.MaxNameBytes), r.Bool(), r.I64());
            if (entry.Size < 0) throw new ProtocolException("파일 크기가 잘못되었습니다");
            entries.Add(entry);
        }
        r.End();
        return new BrowseResponseMessage(path, isDriveList, truncated, error, entries);
    }
}
