using ObvaRio.Client.Network;
using ObvaRio.Shared;

namespace ObvaRio.Tests.Client;

public class CompanyCodeLookupTests
{
    private static readonly byte[] Hash = Convert.FromHexString(ObvaRio.Tests.Shared.Signing.Hex(7));
    private static readonly string Code = AuthCrypto.SecurityCode(Hash);
    private static readonly string OtherCode = AuthCrypto.SecurityCode(Convert.FromHexString(ObvaRio.Tests.Shared.Signing.Hex(8)));
    /// <summary>
    /// The company record carries the certificate hash in lowercase hex, while Code is derived from
    /// the same hash.
    /// </summary>
    private static readonly CompanyLookupResult Company = new("ABCD", "회사", Convert.ToHexString(Hash).ToLowerInvariant(), 1);

    private static CompanyLookupOutcome Outcome(CompanyLookupStatus status) =>
        new(status, "ABCD", "", status == CompanyLookupStatus.Found ? Company : null);

    [Fact]
    public void Decide_PinsAFoundCompany_AsksWhenThePinnedCodeDiffers_AndKeepsAPinOnlyForNetworkTrouble()
    {
        Assert.Equal(CompanyLookupAction.Pin, CompanyCodeLookup.Decide(Outcome(CompanyLookupStatus.Found), null, null));
        Assert.Equal(CompanyLookupAction.Pin, CompanyCodeLookup.Decide(Outcome(CompanyLookupStatus.Found), "ABCD", Code));
        Assert.Equal(CompanyLookupAction.AskChange, CompanyCodeLookup.Decide(Outcome(CompanyLookupStatus.Found), "ABCD", OtherCode));
        // On a network error the pin is kept only when the company code matches ignoring case
        // ("abcd") and the pinned security code is well formed. "ABCE" and "12" are rejected.
        Assert.Equal(CompanyLookupAction.KeepPinned, CompanyCodeLookup.Decide(Outcome(CompanyLookupStatus.NetworkError), "abcd", OtherCode));
        Assert.Equal(CompanyLookupAction.Reject, CompanyCodeLookup.Decide(Outcome(CompanyLookupStatus.NetworkError), "ABCE", OtherCode));
        Assert.Equal(CompanyLookupAction.Reject, CompanyCodeLookup.Decide(Outcome(CompanyLookupStatus.NetworkError), "ABCD", "12"));
        Assert.Equal(CompanyLookupAction.Reject, CompanyCodeLookup.Decide(Outcome(CompanyLookupStatus.FakeRelay), "ABCD", OtherCode));
        // A company the relay says is no longer registered loses its pin.
        Assert.Equal(CompanyLookupAction.Reject, CompanyCodeLookup.Decide(Outcome(CompanyLookupStatus.NotFound), "ABCD", OtherCode));
    }

    [Fact]
    public void PinnedCodeDiffers_OnlyForAWellFormedDifferentCode()
    {
        // Only OtherCode counts as differing; a lowercase copy of the company's own code does not.
        Assert.False(CompanyCodeLookup.PinnedCodeDiffers(null, Company));
        Assert.False(CompanyCodeLookup.PinnedCodeDiffers("0001-0203", Company));
        Assert.False(CompanyCodeLookup.PinnedCodeDiffers(Code.ToLowerInvariant(), Company));
        Assert.True(CompanyCodeLookup.PinnedCodeDiffers(OtherCode, Company));
    }

    [Fact]
    public void DecideDirect_BindsToACompanyCode_ElseTrustsTheRememberedHash_ElseAsks()
    {
        Assert.Equal(DirectAdminDecision.Accept, CompanyCodeLookup.DecideDirect(Code, null, Hash));
        // A company code for another certificate refuses even though the remembered hash matches.
        Assert.Equal(DirectAdminDecision.Refuse, CompanyCodeLookup.DecideDirect(OtherCode, Hash, Hash));
        Assert.Equal(DirectAdminDecision.Accept, CompanyCodeLookup.DecideDirect(null, Hash, Hash));
        // A remembered hash that differs from the admin's, or none at all, leads to asking the
        // customer.
        Assert.Equal(DirectAdminDecision.AskCustomer, CompanyCodeLookup.DecideDirect(null, new byte[32], Hash));
        Assert.Equal(DirectAdminDecision.AskCustomer, CompanyCodeLookup.DecideDirect(null, null, Hash));
    }

    [Fact]
    public void PinnedCodeForDirect_NeedsTheFeatureAndBothCodes()
    {
        Assert.Equal(Code, CompanyCodeLookup.PinnedCodeForDirect("ABCD", Code, enabled: true));
        Assert.Null(CompanyCodeLookup.PinnedCodeForDirect("ABCD", Code, enabled: false));
        Assert.Null(CompanyCodeLookup.PinnedCodeForDirect("", Code, enabled: true));
        Assert.Null(CompanyCodeLookup.PinnedCodeForDirect("ABCD", "1234", enabled: true));
        // The source ships without an operator key, so the feature is off by default.
        Assert.Null(CompanyCodeLookup.PinnedCodeForDirect("ABCD", Code));
    }

    [Fact]
    public void DueForRefresh_AfterAnHourOrWhenTheClockWentBack()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        Assert.True(CompanyCodeLookup.DueForRefresh(null, now));
        // 59 minutes is not yet due; exactly one hour is.
        Assert.False(CompanyCodeLookup.DueForRefresh(now.AddMinutes(-59), now));
        Assert.True(CompanyCodeLookup.DueForRefresh(now.AddHours(-1), now));
        // A last refresh one second in the future means the clock went back, so a refresh is due.
        Assert.True(CompanyCodeLookup.DueForRefresh(now.AddSeconds(1), now));
        // Describe shows only the first group of the security code, in upper case.
        Assert.Equal("회사: 회사 확인됨 (보안 코드 ABCD-…)", CompanyCodeLookup.Describe("회사", "abcd-1234"));
    }
}
