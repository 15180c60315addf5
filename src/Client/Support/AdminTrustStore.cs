using System.Text.Json;

namespace ObvaRio.Client.Support;

/// <summary>
/// 고객이 보안 코드로 확인해 받아들인 관리자 인증서 해시를 주소마다 기억한다
/// (%LocalAppData%\ObvaRio\trusted_admins.json).
/// </summary>
internal sealed class AdminTrustStore
{
    private readonly object _lock = new();
    private readonly string _path;

    public AdminTrustStore(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObvaRio", "trusted_admins.json");
    }

    public byte[]? Get(string address)
    {
        lock (_lock)
            return Load().TryGetValue(address, out var hex) && hex.Length == 64 ? Convert.FromHexString(hex) : null;
    }

    public void Set(string address, byte[] certificateHash)
    {
        lock (_lock)
        {
            var all = Load();
            all[address] = Convert.ToHexString(certificateHash);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(all));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Not remembered: the customer is asked again next time.
            }
        }
    }

    private Dictionary<string, string> Load()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) ?? []
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }
}
