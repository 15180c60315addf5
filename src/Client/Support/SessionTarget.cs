using ObvaRio.Client.Network;
using ObvaRio.Shared;

namespace ObvaRio.Client.Support;

/// <summary>
/// 어디로 어떻게 연결하는지. Room이 있으면 중계 서버(Host:Port)의 그 방에 손님으로 들어가고, 없으면
/// 관리자(Host:Port)에 바로 연결한다.
/// </summary>
internal sealed record SessionTarget(string Host, int Port, string? Room, string AccessKey,
    string SecurityCode = "", string? PinnedCompanyCode = null)
{
    public bool ViaRelay => Room is not null;

    /// <summary>직접 연결한 관리자를 기억하는 열쇠("호스트:포트", 소문자).</summary>
    public string Address => RelayAddress.Normalize(Host.Contains(':') ? $"[{Host}]:{Port}" : $"{Host}:{Port}");

    /// <summary>
    /// 설정과 접속 키로 연결할 곳을 정한다. 중계 모드면 설정의 중계 주소, 비어 있으면 relayCurrent(기본 서버)를
    /// 쓰고, 방 번호는 보안 코드 + 접속 키의 상담원 두 자리다. 안 되면 null과 고객에게 보일 이유.
    /// </summary>
    public static SessionTarget? FromSettings(ClientSettings settings, string? relayCurrent, string accessKey, out string? error)
    {
        error = AuthCrypto.AccessKeyFormatError(accessKey);
        if (error is not null) return null;
        var key = AuthCrypto.NormalizeAccessKey(accessKey);
        if (settings.UseRelay)
        {
            var relay = settings.RelayAddress.Length > 0 ? settings.RelayAddress : relayCurrent ?? "";
            if (!ClientSettings.TryParseAddress(relay, out var relayHost, out var relayPort))
            {
                error = "중계 서버 주소가 없습니다. [설정]에서 상담원이 알려준 중계 서버 주소를 넣어 주세요.";
                return null;
            }
            error = AuthCrypto.SecurityCodeFormatError(settings.SecurityCode);
            if (error is not null) return null;
            return new SessionTarget(relayHost, relayPort,
                RelayRendezvous.RoomId(settings.SecurityCode, key[..AuthCrypto.AgentDigits]), key, settings.SecurityCode);
        }
        if (!ClientSettings.TryParseAddress(settings.DirectAddress, out var host, out var port))
        {
            error = "관리자 주소가 없습니다. [설정]에서 상담원이 알려준 관리자 주소를 넣어 주세요.";
            return null;
        }
        return new SessionTarget(host, port, null, key, "",
            CompanyCodeLookup.PinnedCodeForDirect(settings.CompanyCode, settings.SecurityCode));
    }
}
