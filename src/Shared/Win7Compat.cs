using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace ObvaRio.Win7;

/// <summary>
/// 예전 런타임에 없던 API를 한곳에 모은 것. .NET 10에서는 모두 프레임워크에 그대로 넘긴다.
/// </summary>
public static class Win7Compat
{
    public static bool IsAsciiLetter(char c) => char.IsAsciiLetter(c);
    public static bool IsAsciiDigit(char c) => char.IsAsciiDigit(c);
    /// <summary>
    /// This accepts 0-9, a-f and A-F. LicenseTicket.Parse relies on uppercase passing before it
    /// lowers the hash.
    /// </summary>
    public static bool IsAsciiHexDigit(char c) => char.IsAsciiHexDigit(c);

    public static byte[] Sha256HashData(byte[] data) => SHA256.HashData(data);
    public static byte[] Sha256HashData(Stream stream) => SHA256.HashData(stream);
    public static ValueTask<byte[]> Sha256HashDataAsync(Stream stream, CancellationToken ct) => SHA256.HashDataAsync(stream, ct);

    /// <summary>
    /// CallerArgumentExpression fills name with the caller's argument text, so the exception names
    /// the caller's variable rather than value.
    /// </summary>
    public static void ThrowIfNegative(int value, [CallerArgumentExpression(nameof(value))] string? name = null)
        => ArgumentOutOfRangeException.ThrowIfNegative(value, name);

    public static void ThrowIfGreaterThan(int value, int other, [CallerArgumentExpression(nameof(value))] string? name = null)
        => ArgumentOutOfRangeException.ThrowIfGreaterThan(value, other, name);

    /// <summary>
    /// startTimestamp must come from Stopwatch.GetTimestamp, not from DateTime ticks.
    /// </summary>
    public static TimeSpan GetElapsedTime(long startTimestamp) => Stopwatch.GetElapsedTime(startTimestamp);

    /// <summary>ACL을 붙인 파이프 서버. 이름은 "\\.\pipe\" 없이 준다.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static NamedPipeServerStream CreatePipe(string name, PipeDirection direction, int maxInstances,
        PipeTransmissionMode mode, PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity security)
        => NamedPipeServerStreamAcl.Create(name, direction, maxInstances, mode, options, inBufferSize, outBufferSize, security);
}
