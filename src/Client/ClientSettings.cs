using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObvaRio.Common;
using ObvaRio.Shared;

namespace ObvaRio.Client;

/// <summary>클라이언트 설정(%LocalAppData%\ObvaRio\client_settings.json)</summary>
internal sealed class ClientSettings
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvaRio");
    private static readonly string FilePath = Path.Combine(Dir, "client_settings.json");
    private static readonly string LegacyAddressPath = Path.Combine(Dir, "last_admin.txt");

    /// <summary>구버전 설정 파일에서 읽은 주소(한 번만 마이그레이션해 쓰고, 다음 저장 때 파일에서 빠진다)</summary>
    [JsonPropertyName("RelayAddress")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyRelayAddress { get; set; }
    public string DirectAddress { get; set; } = "";

    /// <summary>중계 서버 주소(해석된 값) — 설정 파일에는 RelayProtected(암호화)로 저장된다.</summary>
    [JsonIgnore]
    public string RelayAddress { get; set; } = "";
    /// <summary>RelaySecret으로 암호화한 중계 서버 주소</summary>
    public string RelayProtected { get; set; } = "";
    /// <summary>사전 등록 법인의 보안코드(중계 모드 접속)</summary>
    public string SecurityCode { get; set; } = "";
    public bool UseRelay { get; set; }
    /// <summary>법인 코드</summary>
    public string CompanyCode { get; set; } = "";
    public string CompanyName { get; set; } = "";
    /// <summary>법인 코드를 마지막으로 확인(검증)한 시각 — 재확인용</summary>
    public DateTime? CompanyCheckedUtc { get; set; }
    /// <summary>서버가 마지막으로 준 발급 시각 — 더 작은 값으로는 바뀌지 않는다</summary>
    public long RelayCredentialIssued { get; set; }

    public void PinCompany(CompanyLookupResult company, DateTime nowUtc)
    {
        CompanyCode = company.CompanyCode;
        CompanyName = company.CompanyName;
        SecurityCode = company.SecurityCode;
        CompanyCheckedUtc = nowUtc;
    }

    public void ClearCompany()
    {
        CompanyCode = "";
        CompanyName = "";
        CompanyCheckedUtc = null;
    }

    public void NoteRelayCredential(long issued)
    {
        if (issued > RelayCredentialIssued)
            RelayCredentialIssued = issued;
    }
    /// <summary>첫 실행 때 자동 시작·서비스 설치를 물어본 적이 있는지</summary>
    public bool ElevationOffered { get; set; }
    public bool ServiceOffered { get; set; }
    /// <summary>저장된 중계 주소를 복호화하지 못했다(저장할 때 그 값을 지우지 않는다).</summary>
    [JsonIgnore]
    public bool RelayUnreadable { get; private set; }
    /// <summary>중계 주소를 암호화하지 못했다.</summary>
    [JsonIgnore]
    public bool ProtectFailed { get; private set; }

    /// <summary>현재 모드에서 접속할 서버 주소</summary>
    [JsonIgnore]
    public string Address => UseRelay ? RelayAddress : DirectAddress;
    /// <summary>마지막으로 읽거나 저장한 중계 서버 주소</summary>
    internal static string LastRelayAddress { get; private set; } = "";

    public static ClientSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // When migrate is true the settings held a plaintext RelayAddress; saving at once
                // replaces it with RelayProtected.
                var loaded = FromJson(File.ReadAllText(FilePath), out bool migrate);
                if (migrate)
                    loaded.Save(); // 평문으로 남은 중계 주소를 암호화된 형식으로 옮긴다.
                return loaded;
            }

            // 구버전: 주소 텍스트 파일
            if (File.Exists(LegacyAddressPath))
                return new ClientSettings { DirectAddress = File.ReadAllText(LegacyAddressPath).Trim() };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        // 빌드에 넣은 중계 서버가 있으면 중계 모드가 기본
        return new ClientSettings { UseRelay = BuildDefaults.HasServers };
    }

    internal static ClientSettings FromJson(string json, out bool migrate)
    {
        var s = JsonSerializer.Deserialize<ClientSettings>(json) ?? new();
        // Migration is triggered only by the old plaintext field, even when RelayProtected is also
        // present.
        migrate = s.LegacyRelayAddress is not null;
        if (s.RelayProtected.Length > 0)
        {
            // On failure RelayAddress stays empty and RelayUnreadable keeps ToJson from
            // overwriting the stored protected value.
            if (RelaySecret.TryUnprotect(s.RelayProtected, out string address))
                s.RelayAddress = address;
            else
                s.RelayUnreadable = true;
        }
        else if (s.LegacyRelayAddress is { } legacy)
        {
            s.RelayAddress = legacy.Trim();
        }
        // The plaintext address must not survive into the next save.
        s.LegacyRelayAddress = null; // ToJson이 다시 쓰지 않도록 비운다.
        LastRelayAddress = s.RelayAddress;
        return s;
    }

    internal string ToJson()
    {
        LegacyRelayAddress = null;
        ProtectFailed = false;
        // 읽지 못하는 보호값은 새 주소가 없으면 저장 시 비우지 않고 그대로 둔다.
        if (!RelayUnreadable || RelayAddress.Length != 0)
        {
            string? protectedValue = RelaySecret.Protect(RelayAddress);
            ProtectFailed = protectedValue is null;
            // If encryption fails the protected field is written empty; ProtectFailed lets the
            // caller report it.
            RelayProtected = protectedValue ?? "";
            if (RelayAddress.Length > 0)
                RelayUnreadable = false;
        }
        return JsonSerializer.Serialize(this);
    }

    public void Save()
    {
        try
        {
            // Set before writing so the relay list sees the new address even when the write fails.
            LastRelayAddress = RelayAddress;
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, ToJson());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>"호스트" 또는 "호스트:포트"에서 주소를 뽑는다. 포트가 없으면 7700.</summary>
    public static bool TryParseAddress(string text, out string host, out int port)
    {
        text = text.Trim();
        host = text;
        port = 7700;
        if (text.Length == 0)
            return false;
        int colon = text.LastIndexOf(':');
        // Only one colon splits off a port; text with several colons (such as an IPv6 literal) is
        // kept whole as the host with port 7700.
        if (colon > 0 && text.IndexOf(':') == colon)
        {
            host = text[..colon];
            // On a bad port, host already holds the part before the colon and port may hold the
            // parsed value; callers must use the return value.
            if (!int.TryParse(text[(colon + 1)..], out port) || port <= 0 || port > 65535)
                return false;
        }
        return host.Length > 0 && Uri.CheckHostName(host) != UriHostNameType.Unknown;
    }
}
