using System.Reflection;

namespace ObvaRio.Shared;

/// <summary>
/// 빌드 시 어셈블리 메타데이터(TelbenexServers)로 넣은 운영 서버 기본값.
/// 값 형식: `main=서버:포트;backup=서버:포트` (`,`/`;`/`|`로 구분). 주 서버가 예비 서버보다 앞에 온다.
/// </summary>
public static class BuildDefaults
{
    public const string MetadataKey = "TelbenexServers";
    private static readonly Lazy<IReadOnlyList<ServerList.Entry>> _servers = new(() =>
    {
        var raw = typeof(BuildDefaults).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == MetadataKey)?.Value;
        return Parse(raw);
    });

    public static IReadOnlyList<ServerList.Entry> Servers => _servers.Value;
    public static bool HasServers => Servers.Count > 0;

    public static IReadOnlyList<ServerList.Entry> Parse(string? value)
    {
        var entries = new List<ServerList.Entry>();
        // A null value gives an empty list, since the empty string produces no valid token.
        foreach (var token in (value ?? "").Split(',', ';', '|'))
        {
            var separator = token.IndexOf('=');
            // Checking for a separator index of zero or less skips tokens with no "=" and tokens
            // that start with "=".
            if (separator <= 0) continue; // `=`가 없거나 이름이 빈 항목은 건너뛴다.
            var site = token[..separator].Trim().ToLowerInvariant();
            var address = token[(separator + 1)..].Trim();
            // Only the "main" and "backup" site names with a parseable address are kept;
            // everything else is silently dropped.
            if ((site is "main" or "backup") && RelayAddress.TryParse(address, out _, out _))
                entries.Add(new ServerList.Entry(site, address));
        }
        // Main entries always come before backup entries, keeping their original order within each
        // group.
        return entries.Where(s => s.Site == "main").Concat(entries.Where(s => s.Site == "backup")).ToList();
    }
}
