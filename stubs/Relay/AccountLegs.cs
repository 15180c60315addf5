// Stand-in for the relay server (another program, not in this repo): the lookup, account and
// manage legs over TLS with length-prefixed JSON, as AccountConnection speaks them.
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using ObvaRio.Shared;

namespace ObvaRio.Relay;

public sealed partial class RelayServer
{
    /// <summary>운영사 관리 요청이 받아들여지는 시계 오차(초).</summary>
    private const long ManageSkewSeconds = 300;
    private readonly HashSet<string> _seenManageNonces = [];

    private async Task AccountLegAsync(Stream net, byte role)
    {
        await net.WriteAsync(new[] { RelayRendezvous.StatusOk }, _cts.Token);
        await using var ssl = new SslStream(net, leaveInnerStreamOpen: true);
        await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
        {
            ServerCertificate = Data.Certificate,
            EnabledSslProtocols = SslProtocols.Tls12,
        }, _cts.Token);
        var nonce = RandomNumberGenerator.GetBytes(AccountSigning.NonceSize);
        await AccountConnection.WriteAsync(ssl, new JsonObject
        {
            ["type"] = "hello", ["credential"] = Data.Credential.ToJson(), ["nonce"] = Convert.ToBase64String(nonce),
        }, _cts.Token);
        while (true)
        {
            var request = await AccountConnection.ReadAsync(ssl, AccountConnection.MaxMessageBytes, _cts.Token);
            var type = (request["type"] as JsonValue)?.TryGetValue<string>(out var t) == true ? t : "";
            JsonObject response;
            try
            {
                response = (role, type) switch
                {
                    (RelayRendezvous.RoleLookup, "lookup") => Lookup(request),
                    (RelayRendezvous.RoleAccount, "login" or "renew") => Error("no-license",
                        "이 중계 서버는 이용권을 발급하지 않습니다. 운영사 중계 서버로 로그인해 주세요."),
                    (RelayRendezvous.RoleAccount, "change-password" or "logout") => Error("invalid-ticket",
                        "이 중계 서버가 발급한 이용권이 아닙니다. 다시 로그인해 주세요."),
                    (RelayRendezvous.RoleManage, "manage") => Manage(request, nonce),
                    _ => Error("bad-request", "모르는 요청입니다."),
                };
            }
            catch (Exception e) when (e is FormatException or InvalidOperationException or JsonException or KeyNotFoundException)
            {
                response = Error("bad-request", "요청 형식이 올바르지 않습니다.");
            }
            await AccountConnection.WriteAsync(ssl, response, _cts.Token);
        }
    }

    private static JsonObject Error(string code, string message) => new() { ["ok"] = false, ["error"] = code, ["message"] = message };

    /// <summary>회사 코드 조회: 릴레이 키로 서명한 조회 결과와, 회사 표에 둔 운영사 서명 바인딩.</summary>
    private JsonObject Lookup(JsonObject request)
    {
        var code = CompanyCodes.NormalizeCode(request["companyCode"]?.GetValue<string>());
        if (code is null || Data.Companies().FirstOrDefault(c => c.Code == code) is not { } company)
            return Error("not-found", "등록되지 않은 회사 코드입니다.");
        var result = SignedEnvelope.Create(Data.RelayKey, AccountSigning.LabelLookup, new JsonObject
        {
            ["v"] = 1, ["kind"] = "lookup", ["companyCode"] = company.Code, ["companyName"] = company.Name,
            ["certHash"] = company.CertHash, ["issued"] = AccountSigning.Now(),
        });
        return new JsonObject { ["ok"] = true, ["result"] = result.ToJson(), ["binding"] = company.Binding.DeepClone() };
    }

    /// <summary>
    /// 운영사 관리: 연결 확인값과 본문에 대한 운영사 서명, 새 시각, 처음 보는 nonce를 확인한 뒤
    /// 회사 표를 다룬다(list-companies, add-company).
    /// </summary>
    private JsonObject Manage(JsonObject request, byte[] connectionNonce)
    {
        if (SignedEnvelope.FromJson(request["request"]) is not { } envelope
            || !AccountSigning.Verify(Data.OperatorKey.ExportSubjectPublicKeyInfo(), AccountSigning.LabelManage,
                envelope.Signature, connectionNonce, envelope.Body))
            return Error("not-allowed", "운영사 서명이 맞지 않습니다.");
        var body = JsonNode.Parse(envelope.Body) as JsonObject ?? throw new FormatException();
        var time = body["time"]!.GetValue<long>();
        var nonce = body["nonce"]!.GetValue<string>();
        if (body["v"]?.GetValue<int>() != 1 || Math.Abs(AccountSigning.Now() - time) > ManageSkewSeconds)
            return Error("stale", "요청 시각이 맞지 않습니다.");
        lock (_seenManageNonces)
            if (!_seenManageNonces.Add(nonce))
                return Error("replay", "이미 받은 요청입니다.");
        var args = body["args"] as JsonObject ?? [];
        switch (body["op"]?.GetValue<string>())
        {
            case "list-companies":
                var companies = new JsonArray();
                foreach (var c in Data.Companies())
                    companies.Add(new JsonObject { ["code"] = c.Code, ["name"] = c.Name, ["certHash"] = c.CertHash, ["issued"] = c.Issued });
                return new JsonObject { ["ok"] = true, ["data"] = new JsonObject { ["companies"] = companies } };
            case "add-company":
                // The binding comes signed by the operator; the relay keeps it as it came and
                // answers lookups with it.
                if (SignedEnvelope.FromJson(args["binding"]) is not { } bindingEnvelope
                    || CompanyBinding.Verify(bindingEnvelope, Data.OperatorKey.ExportSubjectPublicKeyInfo()) is not { } binding)
                    return Error("bad-binding", "회사 확인 서명이 올바르지 않습니다.");
                Data.AddCompany(new RelayData.Company(binding.CompanyCode, binding.CompanyName, binding.CertHash,
                    binding.Issued, bindingEnvelope.ToJson()));
                return new JsonObject { ["ok"] = true, ["data"] = new JsonObject { ["code"] = binding.CompanyCode } };
            default:
                return Error("unknown-op", "모르는 관리 요청입니다.");
        }
    }
}
