/*
 * Opens a relay connection for account, management and lookup work, and carries length-framed JSON
 * requests over it. ConnectAsync sends a rendezvous header and reads a one-byte status. It then
 * starts TLS and reads a hello that carries a signed relay credential and a 32-byte nonce. The
 * connection is returned only if the credential verifies under the operator key and its public key
 * matches the TLS certificate's key. All later calls go through RequestAsync, which allows one
 * exchange at a time so each written frame pairs with the next frame read. Requests that carry
 * tickets, and manage requests, sign the session nonce along with their payload.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ObvaRio.Win7;

namespace ObvaRio.Shared;

/// <summary>
/// Carries a short code such as "bad-response" or "fake-relay" beside the user-facing message, so
/// callers can branch on Code instead of on the text.
/// </summary>
public sealed class AccountException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>
/// 계정/이용권/관리 연결 하나. 역할 0x0D(계정), 0x0E(관리) 또는 0x10(조회)로
/// 중계의 랑데부 연결을 얻는다. TLS 뒤에는 4바이트 리틀 엔디언 길이 + UTF-8
/// JSON을 쓴다.
/// </summary>
public sealed class AccountConnection : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// ReadAsync checks the 4-byte length prefix against these caps. Manage-role responses get 8
    /// MiB, and every other read, the hello included, gets 1 MiB.
    /// </summary>
    public const int MaxMessageBytes = 1 * 1024 * 1024;
    public const int MaxManageResponseBytes = 8 * 1024 * 1024;
    /// <summary>
    /// The connect handshake gets its own limit, and each RequestAsync exchange gets a separate
    /// one. Each uses a linked token, so the caller's cancellation still applies.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private readonly TcpClient _tcp;
    private readonly SslStream _ssl;
    /// <summary>
    /// Keeps one request/response pair in flight. Without it, concurrent callers could interleave
    /// writes or read each other's replies on the shared stream.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly byte _role;
    private readonly byte[] _operatorPublicKey;

    public RelayCredential Credential { get; }
    /// <summary>
    /// The 32-byte value from the relay hello is mixed into every proof and manage signature, so a
    /// signature made for one connection does not match another connection's nonce.
    /// </summary>
    public byte[] Nonce { get; }

    private AccountConnection(TcpClient tcp, SslStream ssl, byte role, RelayCredential credential, byte[] nonce, byte[] operatorPublicKey)
    {
        _tcp = tcp; _ssl = ssl; _role = role; Credential = credential; Nonce = nonce; _operatorPublicKey = operatorPublicKey;
    }

    /// <summary>
    /// 계정/관리/조회 연결을 맺고, 운영자 키로 서명된 중계 신분과 TLS 인증서 공개키를 대조한다.
    /// </summary>
    public static async Task<AccountConnection> ConnectAsync(string host, int port, byte role, byte[]? operatorPublicKey = null, CancellationToken ct = default, long highestCredentialIssued = 0)
    {
        // Only roles 13, 14 and 16 are accepted, and each maps to the room name sent in the
        // header. Any other value throws before any network work starts.
        string room = role switch { 13 => "account", 14 => "manage", 16 => "lookup", _ => throw new ArgumentOutOfRangeException(nameof(role)) };
        operatorPublicKey ??= OperatorTrust.PublicKeyBytes;
        // A key with no bytes makes this throw "operator-key-missing" before any connection is
        // opened.
        if (operatorPublicKey.Length == 0) throw new AccountException("operator-key-missing", "이 프로그램에는 계정 기능이 꺼져 있습니다.");
        var tcp = new TcpClient { NoDelay = true };
        SslStream? ssl = null;
        // This block owns tcp and ssl until the connection object takes them, and disposes both on
        // any failure. FormatException from bad base64 and InvalidOperationException from a JSON
        // value of the wrong type become bad-response.
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Timeout);
            await tcp.ConnectAsync(host, port, timeout.Token);
            var net = tcp.GetStream();
            await net.WriteAsync(RelayRendezvous.EncodeHeader(role, room), timeout.Token);
            await net.FlushAsync(timeout.Token);
            var status = new byte[1];
            // Status 0 continues. The listed codes map to specific AccountException codes, and any
            // other byte is described through RelayRendezvous.DescribeStatus.
            await net.ReadExactlyAsync(status, timeout.Token);
            switch (status[0])
            {
                case 0: break;
                case 4:
                    throw new AccountException("relay-off", "중계 서버에 계정 기능이 켜져 있지 않습니다. 관리자에게 문의해 주세요.");
                case 3:
                    throw new AccountException("relay-old", "중계 서버가 계정 기능을 모르는 옛 버전입니다.");
                case 2:
                    throw new AccountException("relay-busy", "중계 서버가 혼잡합니다. 잠시 뒤 다시 시도해 주세요.");
                case 9:
                    throw new AccountException("relay-standby", "중계 서버가 대기 중입니다. 잠시 뒤 다른 중계 서버로 다시 시도합니다.");
                default:
                    throw new AccountException("bad-response", RelayRendezvous.DescribeStatus(status[0]));
            }
            // Because leaveInnerStreamOpen is false, disposing the SslStream also closes the
            // network stream.
            ssl = new SslStream(net, leaveInnerStreamOpen: false);
            // The callback only requires that a certificate was presented. The relay's identity is
            // established below by matching that certificate's public key against the
            // operator-signed credential.
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "TELBENEX Relay",
                EnabledSslProtocols = SslProtocols.Tls12,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (_, cert, _, _) => cert is not null, // 검증은 서명으로 한다
            }, timeout.Token);
            var hello = await ReadAsync(ssl, MaxMessageBytes, timeout.Token);
            if (hello["type"]?.GetValue<string>() != "hello" || SignedEnvelope.FromJson(hello["credential"]) is not { } cred
                || hello["nonce"]?.GetValue<string>() is not { } nb64)
                throw new AccountException("bad-response", "중계 서버 응답이 올바르지 않습니다.");
            var nonce = Convert.FromBase64String(nb64);
            // The current time and highestCredentialIssued are passed to RelayCredential.Verify.
            // The next check throws fake-relay if verification returns null, the certificate key
            // cannot be read, the nonce is not exactly 32 bytes, or the keys differ.
            var verified = RelayCredential.Verify(cred, operatorPublicKey, AccountSigning.Now(), highestCredentialIssued);
            var seenPublicKey = RelayIdentityFactory.CertificatePublicKey(ssl.RemoteCertificate);
            if (verified is null || seenPublicKey is null || nonce.Length != 32 || !CryptographicOperations.FixedTimeEquals(seenPublicKey, verified.PublicKey))
                throw new AccountException("fake-relay", "중계 서버 신분을 확인하지 못했습니다(가짜 중계 서버일 수 있음). 연결을 중단합니다.");
            return new AccountConnection(tcp, ssl, role, verified, nonce, operatorPublicKey);
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException)
        { ssl?.Dispose(); tcp.Dispose(); throw new AccountException("bad-response", "중계 서버 응답이 올바르지 않습니다."); }
        catch { ssl?.Dispose(); tcp.Dispose(); throw; }
    }

    public async Task<JsonObject> RequestAsync(JsonObject request, CancellationToken ct = default)
    {
        // The wait sits outside the try, so a cancelled wait never releases a semaphore it did not
        // acquire.
        await _gate.WaitAsync(ct);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Timeout);
            await WriteAsync(_ssl, request, timeout.Token);
            var response = await ReadAsync(_ssl, _role == 14 ? MaxManageResponseBytes : MaxMessageBytes, timeout.Token);
            // Any response whose "ok" is not true throws with the relay's error and message.
            // Missing fields fall back to "bad-response" and a generic rejection text.
            if (response["ok"]?.GetValue<bool>() != true)
                throw new AccountException(response["error"]?.GetValue<string>() ?? "bad-response", response["message"]?.GetValue<string>() ?? "요청이 거절되었습니다.");
            return response;
        }
        catch (InvalidOperationException) { throw new AccountException("bad-response", "중계 서버 응답이 올바르지 않습니다."); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Sends the login details with the device public key. The result is accepted only if the
    /// ticket verifies under the relay credential and names this device's key. Its certificate hash
    /// must also equal both the SHA-256 of the returned certificate and the company's stated
    /// certHash.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string companyCode, string loginId, string password, ECDsa deviceKey, string deviceName,
        string deviceKind, string appVersion, bool wantBox, CancellationToken ct = default)
    {
        var response = await RequestAsync(new JsonObject
        {
            ["type"] = "login", ["companyCode"] = companyCode, ["loginId"] = loginId, ["password"] = password,
            ["devicePublicKey"] = Convert.ToBase64String(deviceKey.ExportSubjectPublicKeyInfo()),
            ["deviceName"] = deviceName, ["deviceKind"] = deviceKind, ["appVersion"] = appVersion, ["wantBox"] = wantBox,
        }, ct);
        try
        {
            var ticket = VerifyTicket(response["ticket"]);
            if (!CryptographicOperations.FixedTimeEquals(ticket.DevicePublicKey, deviceKey.ExportSubjectPublicKeyInfo()))
                throw new AccountException("bad-response", "이용권이 이 PC의 키와 맞지 않습니다.");
            var companyNode = response["company"] as JsonObject ?? throw new InvalidOperationException();
            var certDerB64 = companyNode["certDer"]?.GetValue<string>() ?? throw new InvalidOperationException();
            var certDer = Convert.FromBase64String(certDerB64);
            // Produces lowercase hex. The company's certHash is lowercased before the compare,
            // while ticket.CertHash is compared exactly as given.
            var certHash = Convert.ToHexString(Win7Compat.Sha256HashData(certDer)).ToLowerInvariant();
            if (certHash != ticket.CertHash || companyNode["certHash"]?.GetValue<string>()?.ToLowerInvariant() != certHash)
                throw new AccountException("bad-response", "회사 인증서가 이용권과 맞지 않습니다.");
            var boxB64 = response["box"]?.GetValue<string>();
            var box = boxB64 is null ? null : Convert.FromBase64String(boxB64);
            return new LoginResult(ticket.Envelope, ticket, response["mustChangePassword"]?.GetValue<bool>() ?? false,
                companyNode["code"]?.GetValue<string>() ?? throw new InvalidOperationException(),
                companyNode["name"]?.GetValue<string>() ?? throw new InvalidOperationException(),
                certHash, certDer, box);
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException)
        { throw new AccountException("bad-response", "중계 서버 응답이 올바르지 않습니다."); }
    }

    public async Task<LicenseTicket> RenewAsync(SignedEnvelope ticket, ECDsa deviceKey, CancellationToken ct = default)
    {
        // Each proof covers its label, the nonce and the ticket body. Renew, change-password and
        // logout use distinct labels, so their proofs are not interchangeable.
        var response = await RequestAsync(TicketRequest("renew", ticket, deviceKey, "TELBENEX-RENEW-v1"), ct);
        return VerifyTicket(response["ticket"]);
    }

    public async Task<LicenseTicket> ChangePasswordAsync(SignedEnvelope ticket, ECDsa deviceKey, string oldPassword, string newPassword, CancellationToken ct = default)
    {
        var request = TicketRequest("change-password", ticket, deviceKey, "TELBENEX-CHPW-v1");
        request["oldPassword"] = oldPassword;
        request["newPassword"] = newPassword;
        var response = await RequestAsync(request, ct);
        return VerifyTicket(response["ticket"]);
    }

    public async Task LogoutAsync(SignedEnvelope ticket, ECDsa deviceKey, CancellationToken ct = default) =>
        await RequestAsync(TicketRequest("logout", ticket, deviceKey, "TELBENEX-LOGOUT-v1"), ct);

    /// <summary>
    /// Shared request shape: the type, the ticket envelope as JSON, and a base64 device-key
    /// signature over Nonce and the ticket body under the label.
    /// </summary>
    private JsonObject TicketRequest(string type, SignedEnvelope ticket, ECDsa deviceKey, string label) => new()
    {
        ["type"] = type, ["ticket"] = ticket.ToJson(),
        ["proof"] = Convert.ToBase64String(AccountSigning.Sign(deviceKey, label, [Nonce, ticket.Body])),
    };

    private LicenseTicket VerifyTicket(JsonNode? node)
    {
        // Tickets are checked against the relay credential's public key, not the operator key, at
        // the current time.
        if (SignedEnvelope.FromJson(node) is not { } envelope || LicenseTicket.Verify(envelope, Credential.PublicKey, AccountSigning.Now(), false) is not { } ticket)
            throw new AccountException("bad-response", "이용권 서명이 올바르지 않습니다.");
        return ticket;
    }

    public async Task<CompanyLookupResult> LookupAsync(string companyCode, CancellationToken ct = default)
    {
        var response = await RequestAsync(new JsonObject { ["type"] = "lookup", ["companyCode"] = companyCode }, ct);
        if (SignedEnvelope.FromJson(response["result"]) is not { } envelope || CompanyLookupResult.Verify(envelope, Credential.PublicKey) is not { } result)
            throw new AccountException("bad-response", "조회 결과 서명이 올바르지 않습니다.");
        // The requested code is normalised first, so the result must name the same normalised
        // code.
        if (CompanyCodes.NormalizeCode(companyCode) != result.CompanyCode)
            throw new AccountException("bad-response", "조회 결과가 요청한 회사 코드와 다릅니다.");
        // 본부(운영자 키)가 서명한 확인이 함께 없으면 이름/인증서 해시 검증을 생략하지 않고 중단한다.
        if (SignedEnvelope.FromJson(response["binding"]) is not { } bindingEnvelope || CompanyBinding.Verify(bindingEnvelope, _operatorPublicKey) is not { } binding
            || binding.CompanyCode != result.CompanyCode || !string.Equals(binding.CertHash, result.CertHash, StringComparison.OrdinalIgnoreCase))
            throw new AccountException("fake-relay", "회사 확인 서명(운영자 키)이 없거나 맞지 않습니다(가짜 중계 서버일 수 있음). 연결을 중단합니다.");
        // The returned name and hash come from the operator-signed binding and replace the
        // relay-signed values.
        return result with { CompanyName = binding.CompanyName, CertHash = binding.CertHash };
    }

    public async Task<JsonObject> ManageAsync(ECDsa operatorKey, string op, JsonObject args, CancellationToken ct = default)
    {
        // Each manage request has a version, the time and a fresh 16-byte nonce. The exact UTF-8
        // bytes are then signed with the operator key together with the session nonce.
        var request = new JsonObject { ["v"] = 1, ["op"] = op, ["args"] = args, ["time"] = AccountSigning.Now(), ["nonce"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)) };
        var bytes = Encoding.UTF8.GetBytes(request.ToJsonString());
        var envelope = new SignedEnvelope(bytes, AccountSigning.Sign(operatorKey, "TELBENEX-MANAGE-v1", [Nonce, bytes]));
        var response = await RequestAsync(new JsonObject { ["type"] = "manage", ["request"] = envelope.ToJson() }, ct);
        // A missing or non-object "data" field yields an empty object, not null.
        return response["data"] as JsonObject ?? new JsonObject();
    }

    /// <summary>
    /// Frames are a 4-byte little-endian length followed by UTF-8 JSON. For example, a 20-byte body
    /// becomes a 24-byte frame starting 14 00 00 00.
    /// </summary>
    public static async Task WriteAsync(Stream stream, JsonObject message, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes(message.ToJsonString());
        var frame = new byte[4 + body.Length];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, ct);
        await stream.FlushAsync(ct);
    }

    public static async Task<JsonObject> ReadAsync(Stream stream, int maxBytes, CancellationToken ct)
    {
        var len = new byte[4];
        await stream.ReadExactlyAsync(len, ct);
        var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(len);
        // Zero and over-limit lengths are both rejected before the buffer is allocated. Both cases
        // use the same "too long" message.
        if (length == 0 || length > maxBytes) throw new AccountException("bad-response", "중계 서버 응답이 너무 깁니다.");
        var json = new byte[(int)length];
        await stream.ReadExactlyAsync(json, ct);
        // Valid JSON that is not an object, such as an array, is rejected too.
        try { return JsonNode.Parse(json) as JsonObject ?? throw new AccountException("bad-response", "중계 서버 응답이 올바르지 않습니다."); }
        catch (JsonException) { throw new AccountException("bad-response", "중계 서버 응답이 올바르지 않습니다."); }
    }

    /// <summary>
    /// DisposeAsync just runs this synchronously.
    /// </summary>
    public void Dispose() { _ssl.Dispose(); _tcp.Dispose(); _gate.Dispose(); }
    public ValueTask DisposeAsync() { Dispose(); return ValueTask.CompletedTask; }

    public sealed record LoginResult(SignedEnvelope TicketEnvelope, LicenseTicket Ticket, bool MustChangePassword, string CompanyCode, string CompanyName, string CertHash, byte[] CertDer, byte[]? Box);
}
