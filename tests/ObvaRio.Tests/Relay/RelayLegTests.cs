using System.Text.Json.Nodes;
using ObvaRio.Client.Network;
using ObvaRio.Relay;
using ObvaRio.Shared;
using ObvaRio.Tests.Shared;

namespace ObvaRio.Tests.Relay;

public class RelayLegTests
{
    /// <summary>
    /// The manage connection is checked against the relay's operator public key.
    /// </summary>
    private static async Task<AccountConnection> Manage(RelayStandIn relay) =>
        await AccountConnection.ConnectAsync("127.0.0.1", relay.Port, RelayRendezvous.RoleManage, relay.OperatorPublic);

    [Fact]
    public async Task ManagedCompany_IsListed_ThenFoundByALookup_AndPinned()
    {
        using var relay = new RelayStandIn();
        await using (var manage = await Manage(relay))
        {
            // The binding is signed with the operator key, which is what lets a lookup trust the
            // returned company.
            var binding = CompanyBinding.Create(relay.Data.OperatorKey, "ABCD", "텔베넥스", Signing.Hex(9), AccountSigning.Now());
            await manage.ManageAsync(relay.Data.OperatorKey, "add-company", new JsonObject { ["binding"] = binding.ToJson() });
            var listed = await manage.ManageAsync(relay.Data.OperatorKey, "list-companies", []);
            Assert.Equal("ABCD", listed["companies"]![0]!["code"]!.GetValue<string>());
        }

        // The code is typed in lower case and with a dash, yet it still finds ABCD.
        var outcome = await CompanyCodeLookup.LookupAsync("127.0.0.1", relay.Port, "ab-cd", 0, default, operatorPublicKey: relay.OperatorPublic);
        Assert.Equal(CompanyLookupStatus.Found, outcome.Status);
        Assert.Equal("텔베넥스", outcome.Company!.CompanyName);
        Assert.Equal(Signing.Hex(9), outcome.Company.CertHash);
        Assert.True(outcome.CredentialIssued > 0);
        Assert.Equal(CompanyLookupAction.Pin, CompanyCodeLookup.Decide(outcome, null, null));
    }

    [Fact]
    public async Task Lookup_TellsNotFoundFakeRelayUnsupportedNetworkAndInvalidCodeApart()
    {
        using var relay = new RelayStandIn();
        using var other = Signing.Key();
        // This binding is signed with a key other than the operator's, so the relay's answer for
        // WXYZ must be treated as fake.
        var forged = CompanyBinding.Create(other, "WXYZ", "가짜", Signing.Hex(4), 1);
        relay.Data.AddCompany(new RelayData.Company("WXYZ", "가짜", Signing.Hex(4), 1, forged.ToJson()));

        async Task<CompanyLookupStatus> Status(string code, byte[]? key, int? port = null) =>
            (await CompanyCodeLookup.LookupAsync("127.0.0.1", port ?? relay.Port, code, 0, default, operatorPublicKey: key)).Status;

        Assert.Equal(CompanyLookupStatus.NotFound, await Status("ABCD", relay.OperatorPublic));
        Assert.Equal(CompanyLookupStatus.FakeRelay, await Status("WXYZ", relay.OperatorPublic));
        // Checking against the wrong operator key also yields FakeRelay, even for a code the relay
        // does not hold.
        Assert.Equal(CompanyLookupStatus.FakeRelay, await Status("ABCD", Signing.Public(other)));
        // Without an operator key the answer cannot be verified, so the lookup reports
        // Unsupported.
        Assert.Equal(CompanyLookupStatus.Unsupported, await Status("ABCD", null));
        Assert.Equal(CompanyLookupStatus.NetworkError, await Status("ABCD", relay.OperatorPublic, RelayStandIn.ClosedPort()));
        // A code as short as "AB" is reported as InvalidCode.
        Assert.Equal(CompanyLookupStatus.InvalidCode, await Status("AB", relay.OperatorPublic));
    }
}
