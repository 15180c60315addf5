/*
 * Resolves a company code typed by the customer through the relay, turns the result or failure
 * into an outcome with a Korean message, and decides what to do with any pinned codes. LookupAsync
 * opens an AccountConnection, notes the credential's Issued value, and asks for the company.
 * Decide then compares that outcome with the pinned company and security codes. DueForRefresh sets
 * the pace of rechecks against RefreshInterval. PinnedCodeForDirect supplies the security code
 * that DecideDirect checks against a direct operator's certificate hash.
 */
using System.Security.Authentication;

using ObvaRio.Shared;

namespace ObvaRio.Client.Network;

/// <summary>
/// CredentialIssued stays 0 when the connection failed before a credential was read, and on a
/// FakeRelay outcome.
/// </summary>
sealed record CompanyLookupOutcome(
    CompanyLookupStatus Status,
    string Code,
    string Message,
    CompanyLookupResult? Company = null,
    long CredentialIssued = 0);

static class CompanyCodeLookup
{
    public const string NotCompanyMessage =
        "PAYONE에 등록된 상담원 회사가 아닙니다. 연결하지 마세요.";
    public const string ChangedMessage =
        "상담원 회사의 보안 코드가 바뀌었습니다. 상담원에게 전화로 확인하세요.";
    public const string InvalidCodeMessage =
        "회사 코드는 영문 4자리입니다 (예: ABCD). 상담원에게 다시 확인해 주세요.";
    public const string NotFoundMessage =
        "등록되지 않은 회사 코드입니다. 상담원에게 다시 확인해 주세요.";
    public const string BusyMessage =
        "조회가 너무 잦습니다. 1분쯤 뒤 다시 시도해 주세요.";
    public const string FakeRelayMessage =
        "중계 서버 신분을 확인하지 못했습니다(가짜 중계 서버일 수 있음). 연결하지 말고 " +
        "상담원에게 전화로 확인해 주세요.";
    public const string UnsupportedMessage =
        "이 중계 서버에서는 회사 코드 조회를 쓸 수 없습니다. [고급]에서 상담원이 알려준 " +
        "보안 코드 24자리를 직접 넣어 주세요.";
    public const string NetworkMessage =
        "중계 서버에 연결할 수 없습니다. 중계 서버 주소와 인터넷 연결을 확인해 주세요.";
    public const string FailedMessage =
        "회사 코드를 조회하지 못했습니다. 잠시 뒤 다시 시도해 주세요.";

    /// <summary>
    /// Used by DueForRefresh: a successful check is repeated once this much time has passed.
    /// </summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(1);
    public static readonly TimeSpan InteractiveTimeout = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan BackgroundTimeout = TimeSpan.FromSeconds(8);

    public static bool Enabled => OperatorTrust.Enabled;

    public static async Task<CompanyLookupOutcome> LookupAsync(
        string relayHost, int relayPort, string codeInput, long highestIssued,
        CancellationToken ct, TimeSpan? timeout = null, byte[]? operatorPublicKey = null)
    {
        var code = CompanyCodes.NormalizeCode(codeInput);
        if (code == null)
            return new CompanyLookupOutcome(CompanyLookupStatus.InvalidCode, "", InvalidCodeMessage);

        // The linked source adds a timeout without cancelling the caller's token, so the filter on
        // the OperationCanceledException catch can tell a timeout from a caller cancel.
        using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // When no timeout is passed, InteractiveTimeout applies; a caller can pass
        // BackgroundTimeout or any other span instead.
        attemptCts.CancelAfter(timeout ?? InteractiveTimeout);
        // Declared outside the try so the AccountException handler can still report it; it stays 0
        // if ConnectAsync throws.
        long credentialIssued = 0;
        try
        {
            await using var connection = await AccountConnection.ConnectAsync(
                relayHost, relayPort, 16,
                operatorPublicKey, attemptCts.Token, highestIssued);
            // Read before the lookup, so a later failure such as not-found still carries this
            // value.
            credentialIssued = connection.Credential.Issued;
            var company = await connection.LookupAsync(code, attemptCts.Token);
            return new CompanyLookupOutcome(
                CompanyLookupStatus.Found, code, $"회사: {company.CompanyName} 확인됨",
                company, credentialIssued);
        }
        catch (AccountException ex)
        {
            // Any code not listed here, including new ones, falls through to Failed.
            var (status, message) = ex.Code switch
            {
                "not-found" => (CompanyLookupStatus.NotFound, NotFoundMessage),
                "server-busy" or "relay-busy" => (CompanyLookupStatus.Busy, BusyMessage),
                "fake-relay" or "bad-response" => (CompanyLookupStatus.FakeRelay, FakeRelayMessage),
                "relay-off" or "relay-old" or "operator-key-missing" => (CompanyLookupStatus.Unsupported, UnsupportedMessage),
                _ => (CompanyLookupStatus.Failed, FailedMessage),
            };
            // A relay that could not prove itself does not get to record its credential.
            return new CompanyLookupOutcome(
                status, code, message, null,
                status == CompanyLookupStatus.FakeRelay ? 0 : credentialIssued);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the attempt's own timeout fired; a caller cancel propagates out of
            // the method.
            return new CompanyLookupOutcome(CompanyLookupStatus.NetworkError, code, NetworkMessage);
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException
            or IOException or AuthenticationException)
        {
            // Socket, IO and TLS failures count as network errors; any other exception propagates
            // to the caller.
            return new CompanyLookupOutcome(CompanyLookupStatus.NetworkError, code, NetworkMessage);
        }
    }

    public static CompanyLookupAction Decide(
        CompanyLookupOutcome outcome, string? pinnedCompanyCode, string? pinnedSecurityCode)
    {
        // Pin wins when no well-formed security code is pinned, because PinnedCodeDiffers then
        // returns false.
        if (outcome is { Status: CompanyLookupStatus.Found, Company: { } company })
            return PinnedCodeDiffers(pinnedSecurityCode, company)
                ? CompanyLookupAction.AskChange
                : CompanyLookupAction.Pin;

        // A malformed code, an unproven relay and a company the relay reports as not registered
        // are refused outright; a timeout or DNS failure may keep a matching pinned code below.
        if (outcome.Status is CompanyLookupStatus.InvalidCode or CompanyLookupStatus.FakeRelay
            or CompanyLookupStatus.NotFound)
            return CompanyLookupAction.Reject;

        // The remaining statuses are Busy, Unsupported, NetworkError and Failed. For example, if a
        // lookup of code X times out while X is pinned with a well-formed security code, the
        // result is KeepPinned; if a different code is pinned, the result is Reject.
        return outcome.Code.Length > 0
            && CompanyCodes.NormalizeCode(pinnedCompanyCode) == outcome.Code
            && AuthCrypto.SecurityCodeFormatError(pinnedSecurityCode) == null
                ? CompanyLookupAction.KeepPinned
                : CompanyLookupAction.Reject;
    }

    /// <summary>
    /// Convert.FromHexString throws FormatException if CertHash is not valid hex.
    /// </summary>
    public static bool PinnedCodeDiffers(string? pinnedSecurityCode, CompanyLookupResult company)
        => AuthCrypto.SecurityCodeFormatError(pinnedSecurityCode) == null
           && !AuthCrypto.SecurityCodeMatches(pinnedSecurityCode!, Convert.FromHexString(company.CertHash));

    // A lookup is due when none was made yet, the interval has passed, or the clock went back.
    public static bool DueForRefresh(DateTime? lastCheckedUtc, DateTime nowUtc)
    {
        // With last check at 10:00, a now of 10:59 is not due and 11:00 is due; a now of 09:00 is
        // due because the clock went back.
        if (lastCheckedUtc is not { } last) return true;
        return nowUtc - last >= RefreshInterval || nowUtc < last;
    }

    /// <summary>
    /// An explicit enabled flag overrides OperatorTrust.Enabled. The security code is returned only
    /// when the company code normalizes and the security code is well-formed; otherwise null is
    /// returned, which sends DecideDirect to its hash branch.
    /// </summary>
    public static string? PinnedCodeForDirect(
        string? companyCode, string? securityCode, bool? enabled = null)
        => (enabled ?? Enabled)
           && CompanyCodes.NormalizeCode(companyCode) != null
           && AuthCrypto.SecurityCodeFormatError(securityCode) == null
            ? securityCode
            : null;

    // Decides how the helper reacts to a DIRECT operator's login proof. With a code chosen
    // the helper accepts only that code; a mismatch is an outright refusal. Without one,
    // the directly trusted operator is accepted and a differing proof leaves the helper to
    // ask the customer.
    public static DirectAdminDecision DecideDirect(
        string? companySecurityCode, byte[]? expectedHash, byte[] certificateHash)
    {
        if (companySecurityCode != null)
            return AuthCrypto.SecurityCodeMatches(companySecurityCode, certificateHash)
                ? DirectAdminDecision.Accept
                : DirectAdminDecision.Refuse;
        // With no expected hash, the result is AskCustomer rather than Refuse.
        return expectedHash != null && AuthCrypto.ProofEquals(expectedHash, certificateHash)
            ? DirectAdminDecision.Accept
            : DirectAdminDecision.AskCustomer;
    }

    public static string Describe(string companyName, string securityCode)
    {
        var pin = AuthCrypto.NormalizeSecurityCode(securityCode);
        // Only the first four characters of the normalized code are shown, followed by an
        // ellipsis; a shorter code is shown whole.
        return $"회사: {companyName} 확인됨 (보안 코드 {(pin.Length >= 4 ? pin[..4] : pin)}-…)";
    }
}
