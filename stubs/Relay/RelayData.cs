// Stand-in for the relay server (another program, not in this repo): its identity and tables.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using ObvaRio.Shared;

namespace ObvaRio.Relay;

/// <summary>
/// 중계 서버 대역의 데이터 폴더: 운영사 키(operator.pem, 비밀번호로 감쌈)와 공개키(operator.pub),
/// 릴레이 신원(relay_identity.json), 회사 표(companies.json), 서버 목록(servers.json), 업데이트 파일(updates/).
/// 없는 것은 처음 시작할 때 프로젝트의 함수로 만든다.
/// </summary>
public sealed class RelayData
{
    private readonly object _lock = new();
    private readonly string _dir;

    public ECDsa OperatorKey { get; }
    public ECDsa RelayKey { get; }
    public SignedEnvelope Credential { get; }
    public X509Certificate2 Certificate { get; }
    public string UpdatesDir => Path.Combine(_dir, "updates");

    public RelayData(string dir, string password)
    {
        _dir = dir;
        Directory.CreateDirectory(UpdatesDir);
        var pemPath = Path.Combine(dir, "operator.pem");
        if (File.Exists(pemPath))
        {
            OperatorKey = RelayIdentityFactory.ImportOperatorKeyPem(File.ReadAllText(pemPath), password);
        }
        else
        {
            OperatorKey = RelayIdentityFactory.CreateKey();
            File.WriteAllText(pemPath, RelayIdentityFactory.ExportOperatorKeyPem(OperatorKey, password));
        }
        File.WriteAllText(Path.Combine(dir, "operator.pub"), RelayIdentityFactory.OperatorPubLine(OperatorKey));

        // The identity is made again when it is missing, expired or signed by another operator key.
        var identityPath = Path.Combine(dir, "relay_identity.json");
        var identity = File.Exists(identityPath) ? JsonNode.Parse(File.ReadAllText(identityPath)) : null;
        if (SignedEnvelope.FromJson(identity?["credential"]) is not { } credential
            || RelayCredential.Verify(credential, OperatorKey.ExportSubjectPublicKeyInfo(), AccountSigning.Now()) is null)
        {
            File.WriteAllText(identityPath, RelayIdentityFactory.CreateIdentityJson(OperatorKey, AccountSigning.Now()));
            identity = JsonNode.Parse(File.ReadAllText(identityPath));
            credential = SignedEnvelope.FromJson(identity!["credential"])!;
        }
        Credential = credential;
        RelayKey = ECDsa.Create();
        RelayKey.ImportPkcs8PrivateKey(Convert.FromBase64String(identity!["privateKey"]!.GetValue<string>()), out _);

        // The TLS certificate is on the relay key, so the client's check (certificate key =
        // credential key) holds. A PKCS#12 round trip gives SslStream a key it can use on every OS.
        using var selfSigned = new CertificateRequest("CN=TELBENEX Relay", RelayKey, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        Certificate = X509CertificateLoader.LoadPkcs12(selfSigned.Export(X509ContentType.Pkcs12), null);
    }

    public sealed record Company(string Code, string Name, string CertHash, long Issued, JsonObject Binding);

    private string CompaniesPath => Path.Combine(_dir, "companies.json");
    private string ServersPath => Path.Combine(_dir, "servers.json");

    public List<Company> Companies()
    {
        lock (_lock)
            return File.Exists(CompaniesPath)
                ? JsonSerializer.Deserialize<List<Company>>(File.ReadAllText(CompaniesPath)) ?? []
                : [];
    }

    public void AddCompany(Company company)
    {
        lock (_lock)
        {
            var list = Companies().Where(c => c.Code != company.Code).Append(company).ToList();
            File.WriteAllText(CompaniesPath, JsonSerializer.Serialize(list));
        }
    }

    public sealed record Servers(long Serial, List<ServerList.Entry> Entries);

    /// <summary>서버 목록. 없으면 이 중계 서버 하나를 메인으로 적어 둔다.</summary>
    public SignedEnvelope ServerList(int port)
    {
        Servers servers;
        lock (_lock)
        {
            if (!File.Exists(ServersPath))
                File.WriteAllText(ServersPath, JsonSerializer.Serialize(new Servers(1, [new("main", $"127.0.0.1:{port}")])));
            servers = JsonSerializer.Deserialize<Servers>(File.ReadAllText(ServersPath))!;
        }
        return ObvaRio.Shared.ServerList.Create(OperatorKey, servers.Serial, AccountSigning.Now(), servers.Entries);
    }
}
