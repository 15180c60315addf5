using System.Security.Cryptography;
using System.Text;
using ObvaRio.Shared;

namespace ObvaRio.Common;

/// <summary>
/// 설정에 남기는 중계 서버 주소와 다시 시작 뒤 이어 붙을 주소를 DPAPI(현재 사용자)로 감싼다. DPAPI를 쓸 수 없으면
/// (Linux 등) Protect는 null, TryUnprotect는 false다.
/// </summary>
internal static class RelaySecret
{
    private static readonly byte[] Entropy = "TELBENEX-PCH-v1/relay-address"u8.ToArray();

    public static string? Protect(string value)
    {
        try
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception e) when (e is CryptographicException or PlatformNotSupportedException) { return null; }
    }

    public static bool TryUnprotect(string value, out string result)
    {
        result = "";
        try
        {
            result = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), Entropy, DataProtectionScope.CurrentUser));
            return true;
        }
        catch (Exception e) when (e is CryptographicException or PlatformNotSupportedException or FormatException) { return false; }
    }

    /// <summary>"호스트:포트"를 감싼다. IPv6 호스트는 대괄호로 묶는다.</summary>
    public static string? ProtectEndpoint(string host, int port) =>
        Protect(host.Contains(':') ? $"[{host}]:{port}" : $"{host}:{port}");

    public static bool TryUnprotectEndpoint(string value, out string host, out int port)
    {
        host = "";
        port = 0;
        return TryUnprotect(value, out var text) && RelayAddress.TryParse(text, out host, out port);
    }

    /// <summary>따로 알맞은 말이 없는 오류를 고객에게 보여 줄 글.</summary>
    public static string Describe(Exception ex) => ex switch
    {
        CryptographicException => "이 PC에서 연결 정보를 안전하게 다루지 못했습니다. 다시 시도해 주세요.",
        UnauthorizedAccessException => "권한이 없어 처리하지 못했습니다.",
        TimeoutException => "응답이 없어 중단했습니다. 잠시 뒤 다시 시도해 주세요.",
        _ => $"처리하지 못했습니다. 잠시 뒤 다시 시도해 주세요. ({ex.GetType().Name})",
    };
}
