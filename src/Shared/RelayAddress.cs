namespace ObvaRio.Shared;

/// <summary>"host[:port]" 또는 "[v6]:port" 형식의 중계 서버 주소 해석. 포트가 없으면 기본값(7700).</summary>
public static class RelayAddress
{
    public const int DefaultPort = 7700;

    public static bool TryParse(string text, out string host, out int port)
    {
        host = "";
        port = DefaultPort;
        text = text?.Trim() ?? "";
        if (text.Length == 0) return false;

        // A bracketed host keeps its inner colons; after ']' only nothing or ":port" is allowed,
        // as in "[::1]:8000".
        if (text.StartsWith('['))
        {
            var end = text.IndexOf(']');
            if (end < 0) return false;
            host = text[1..end];
            var rest = text[(end + 1)..];
            if (rest.Length > 0 && (!rest.StartsWith(':') || !int.TryParse(rest[1..], out port)))
                return false;
        }
        else
        {
            var lastColon = text.LastIndexOf(':');
            // A split happens only when there is exactly one colon. A bare IPv6
            // like "::1" becomes the whole host with the default port, and ":80" is rejected for
            // its empty host.
            if (lastColon >= 0 && text.IndexOf(':') == lastColon)
            {
                host = text[..lastColon];
                if (!int.TryParse(text[(lastColon + 1)..], out port)) return false;
            }
            else
            {
                host = text;
            }
        }

        // The port must be in 1–65535, and the host must be non-empty with no whitespace.
        return host.Length > 0 && !host.Any(char.IsWhiteSpace) && port is > 0 and < 65536;
    }

    /// <summary>비교용 표준 형태(소문자). 해석할 수 없으면 공백만 지우고 소문자로 바꿈.</summary>
    public static string Normalize(string text) =>
        TryParse(text, out var host, out var port) ? $"{host.ToLowerInvariant()}:{port}" : text.Trim().ToLowerInvariant();
}
