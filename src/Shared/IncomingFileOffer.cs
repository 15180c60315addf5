namespace ObvaRio.Shared;

/// <summary>받은 파일 제안.</summary>
public sealed record IncomingFileOffer(string FileName, long Size, bool LooksExecutable, uint Id = 0);
