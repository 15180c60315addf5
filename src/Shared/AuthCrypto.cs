/*
 * Generates and checks the values that authenticate a connection inside TLS 1.2. These are 8-digit
 * access keys with a two-digit agent prefix, a readable security code cut from the certificate's
 * SHA-256, and HMAC-SHA256 proofs that bind a key or a resume secret to both nonces and that
 * certificate hash. Client and server proofs take identical inputs and differ only in their label,
 * so one direction's proof never equals the other's. Resume proofs swap the access key for a
 * random 32-byte secret, which ResumeId tags. Input checks normalize first and then test length,
 * and they send old 6-digit keys and 12-character codes to dedicated messages.
 */
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using ObvaRio.Win7;

namespace ObvaRio.Shared;

/// <summary>
/// 인증 프로토콜의 암호 부분.
/// <list type="bullet">
///   <item><b>접속 키(숫자)</b> — 8자리: 앞 두 자리가 상담원 번호
///         (<see cref="NewAccessKey"/>), 뒤 6자리가 난수다.</item>
///   <item><b>보안 코드(16진)</b> — 상대가 어느 인증서인지 확인하는 용도다.
///         보안 코드 하나로는 들어갈 수 없다: proof는 접속 키 +
///         양쪽 난수 + 인증서 해시에서 나온다.
///         4글자씩 끊어 보여 읽기 쉽게 둔다.</item>
/// </list>
/// </summary>
public static class AuthCrypto
{
    /// <summary>
    /// AgentDigits plus AccessKeySecretDigits (2 + 6) must equal this length, because NewAccessKey
    /// concatenates exactly those two parts.
    /// </summary>
    public const int AccessKeyLength = 8;
    public const int AccessKeySecretDigits = 6;

    /// <summary>예전 6자리 접속 키 — 알아보고 새 접속 키를 받도록 안내한다.</summary>
    public const int OldAccessKeyLength = 6;
    public const string OldAccessKeyMessage = "접속 키는 8자리입니다. 상담원에게 새 접속 키를 받아 주세요.";
    public const int AgentDigits = 2;
    public const int MaxAgentNumber = 99;
    /// <summary>
    /// 12 bytes give 24 hex characters, which are shown as six groups of four.
    /// </summary>
    public const int SecurityCodeBytes = 12;
    public const int SecurityCodeHexLength = SecurityCodeBytes * 2;
    /// <summary>
    /// This length is recognized only to return OldSecurityCodeMessage, and it is never accepted as
    /// a match.
    /// </summary>
    public const int OldSecurityCodeHexLength = 12;
    public const string OldSecurityCodeMessage =
        "보안 코드가 24자리로 바뀌었습니다. 상담원에게 새 보안 코드(24자리)를 받아 다시 넣어 주세요.";

    public static readonly SslProtocols TlsProtocols = SslProtocols.Tls12;

    /// <summary>서버 인증서 이름.</summary>
    public const string TlsTargetHost = "obvario";

    private static readonly byte[] ClientLabel = Encoding.ASCII.GetBytes("TELBENEX-PCH-v1/client");
    private static readonly byte[] ServerLabel = Encoding.ASCII.GetBytes("TELBENEX-PCH-v1/server");
    private static readonly byte[] ResumeClientLabel = Encoding.ASCII.GetBytes("TELBENEX-PCH-v1/resume-client");
    private static readonly byte[] ResumeServerLabel = Encoding.ASCII.GetBytes("TELBENEX-PCH-v1/resume-server");

    /// <summary>
    /// Each nonce is 32 bytes, so it is the same size as the certificate hash it is hashed beside.
    /// </summary>
    public static byte[] NewNonce() => RandomNumberGenerator.GetBytes(32);

    public static string NewAccessKey(int agentNumber)
    {
        // The range is limited to 0..99 so the prefix always fits in two digits; 100 would produce
        // a 9-digit key that AccessKeyFormatError rejects.
        if (agentNumber is < 0 or > MaxAgentNumber)
        {
            throw new ArgumentOutOfRangeException(nameof(agentNumber));
        }

        // The "D" format pads with zeros: agent 7 and a random value of 42 give "07" + "000042" =
        // "07000042".
        return agentNumber.ToString($"D{AgentDigits}")
            + RandomNumberGenerator.GetInt32(0, 1_000_000).ToString($"D{AccessKeySecretDigits}");
    }

    /// <summary>
    /// Only characters passing Win7Compat.IsAsciiDigit are kept, so "0700-0042" and " 07 000042 "
    /// both become "07000042". Letters are dropped without error.
    /// </summary>
    public static string NormalizeAccessKey(string input)
        => new(input.Where(Win7Compat.IsAsciiDigit).ToArray());

    /// <summary>길이만 검사한다.</summary>
    public static string? AccessKeyFormatError(string input)
    {
        var key = NormalizeAccessKey(input);
        if (key.Length == AccessKeyLength)
        {
            return null;
        }
        // For example, "12-3456" normalizes to 6 digits and gets the old-key message, while 7 or 9
        // digits get the generic prompt.
        return key.Length == OldAccessKeyLength
            ? OldAccessKeyMessage
            : $"접속 키 {AccessKeyLength}자리를 입력해 주세요.";
    }

    /// <summary>인증서 원본의 SHA-256 전체. 접속 키가 맞아도 인증서가 다르면 proof가 갈린다.</summary>
    public static byte[] CertificateHash(X509Certificate certificate)
        => Win7Compat.Sha256HashData(certificate.GetRawCertData());

    /// <summary>보안 코드 — 인증서 해시 앞 12바이트(16진수 24자). 4글자씩 끊어 보여 읽기 쉽게 둔다.</summary>
    public static string SecurityCode(byte[] certificateHash)
    {
        // Only the first SecurityCodeBytes of the hash are used. Convert.ToHexString yields
        // uppercase, and the 24 characters are split into the form XXXX-XXXX-XXXX-XXXX-XXXX-XXXX.
        var hex = Convert.ToHexString(certificateHash, 0, SecurityCodeBytes);
        return string.Join('-', Enumerable.Range(0, SecurityCodeHexLength / 4).Select(i => hex.Substring(i * 4, 4)));
    }

    /// <summary>입력에서 공백·하이픈을 지우고 대문자로 맞춘다(16진수라 숫자도 그대로).</summary>
    public static string NormalizeSecurityCode(string input)
        => new(input.Where(c => !char.IsWhiteSpace(c) && c != '-').Select(char.ToUpperInvariant).ToArray());

    public static string? SecurityCodeFormatError(string? input)
    {
        // Null is treated as empty, so it gets the "please enter" message rather than an
        // exception.
        var code = NormalizeSecurityCode(input ?? "");
        if (code.Length == 0)
        {
            return "보안 코드를 입력해 주세요.";
        }

        // The correct length with a non-hex character falls through to the generic message and not
        // to the old-code one.
        var hex = code.All(Win7Compat.IsAsciiHexDigit);
        if (hex && code.Length == SecurityCodeHexLength)
        {
            return null;
        }
        if (hex && code.Length == OldSecurityCodeHexLength)
        {
            return OldSecurityCodeMessage;
        }
        return $"보안 코드는 {SecurityCodeHexLength}자리(숫자 0~9, 영문 A~F)입니다. 상담원에게 다시 확인해 주세요.";
    }

    /// <summary>입력한 보안 코드를 인증서 해시와 시간 고정 비교로 대조한다.</summary>
    public static bool SecurityCodeMatches(string input, byte[] certificateHash)
    {
        // Normalizing strips hyphens and uppercases, so typed lowercase or hyphenated input lines
        // up with ToHexString's uppercase output. Bad length or non-hex input is rejected before
        // any comparison.
        var code = NormalizeSecurityCode(input);
        if (code.Length != SecurityCodeHexLength || !code.All(Win7Compat.IsAsciiHexDigit))
        {
            return false;
        }
        var expected = Convert.ToHexString(certificateHash, 0, SecurityCodeBytes);
        // Both sides are 24 ASCII bytes here, so FixedTimeEquals compares the full content.
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(code), Encoding.ASCII.GetBytes(expected));
    }

    public static byte[] ClientProof(string accessKey, byte[] clientNonce, byte[] serverNonce, byte[] certificateHash)
        => Proof(ClientLabel, accessKey, clientNonce, serverNonce, certificateHash);

    /// <summary>
    /// This is the same HMAC as ClientProof under a different label.
    /// </summary>
    public static byte[] ServerProof(string accessKey, byte[] clientNonce, byte[] serverNonce, byte[] certificateHash)
        => Proof(ServerLabel, accessKey, clientNonce, serverNonce, certificateHash);

    /// <summary>
    /// FixedTimeEquals returns false for arrays of different lengths. For equal lengths, its timing
    /// does not depend on where they differ.
    /// </summary>
    public static bool ProofEquals(byte[] a, byte[] b)
        => CryptographicOperations.FixedTimeEquals(a, b);

    // ──────── 짧은 끊김 자동 재연결 ────────
    // 재연결에는 접속 키를 쓰지 않는다 — 32바이트 비밀을 쓴다.

    public static byte[] NewResumeSecret() => RandomNumberGenerator.GetBytes(32);

    /// <summary>재연결 상자의 이름표. 비밀의 SHA-256 앞 16바이트.</summary>
    public static byte[] ResumeId(byte[] secret) => Win7Compat.Sha256HashData(secret)[..16];

    /// <summary>
    /// The raw secret bytes are the HMAC key, and the access key plays no part.
    /// </summary>
    public static byte[] ResumeClientProof(byte[] secret, byte[] clientNonce, byte[] serverNonce, byte[] certificateHash)
        => Proof(ResumeClientLabel, secret, clientNonce, serverNonce, certificateHash);

    public static byte[] ResumeServerProof(byte[] secret, byte[] clientNonce, byte[] serverNonce, byte[] certificateHash)
        => Proof(ResumeServerLabel, secret, clientNonce, serverNonce, certificateHash);

    /// <summary>
    /// The access key string becomes the HMAC key through UTF-8.
    /// </summary>
    private static byte[] Proof(byte[] label, string accessKey, byte[] clientNonce, byte[] serverNonce, byte[] certificateHash)
        => Proof(label, Encoding.UTF8.GetBytes(accessKey), clientNonce, serverNonce, certificateHash);

    private static byte[] Proof(byte[] label, byte[] key, byte[] clientNonce, byte[] serverNonce, byte[] certificateHash)
    {
        // label | cnonce | snonce | certHash를 키로 HMAC-SHA256한다.
        var message = new byte[label.Length + clientNonce.Length + serverNonce.Length + certificateHash.Length];
        // The span advances past each copied field. Because the array length is the exact sum of
        // the field lengths, the last copy fills the remainder, and the fields are joined with no
        // separators or length prefixes.
        var target = message.AsSpan();
        label.CopyTo(target);
        target = target[label.Length..];
        clientNonce.CopyTo(target);
        target = target[clientNonce.Length..];
        serverNonce.CopyTo(target);
        target = target[serverNonce.Length..];
        certificateHash.CopyTo(target);

        // This produces a 32-byte HMAC-SHA256 keyed by the access key or resume secret.
        return HMACSHA256.HashData(key, message);
    }

    /// <summary>
    /// Any status not listed falls to the generic unknown-error text.
    /// </summary>
    public static string Describe(AuthStatus status) => status switch
    {
        AuthStatus.Ok => "연결됨",
        AuthStatus.VersionMismatch => "프로그램 버전이 다릅니다. 최신 버전을 받아 주세요.",
        AuthStatus.WrongKey => "접속 키가 맞지 않거나 만료되었습니다.",
        AuthStatus.ResumeExpired => "재연결 시간이 지났습니다. 상담원에게 새 접속 키를 받아 다시 연결해 주세요.",
        AuthStatus.DeviceRejected => "고정 등록을 확인하지 못했습니다. 다시 등록해 주세요.",
        AuthStatus.Blocked => "접속 시도가 너무 많아 잠시 차단되었습니다. 10분 뒤 다시 시도해 주세요.",
        AuthStatus.ServerBusy => "관리자가 접속을 더 받을 수 없습니다. 잠시 뒤 다시 시도해 주세요.",
        _ => "알 수 없는 오류",
    };
}
