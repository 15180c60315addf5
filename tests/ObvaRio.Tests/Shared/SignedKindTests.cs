using System.Text;
using System.Text.Json.Nodes;
using ObvaRio.Shared;

namespace ObvaRio.Tests.Shared;

public class SignedKindTests
{
    /// <summary>
    /// One clock reading for the class, so every window is measured from the same instant.
    /// </summary>
    private static readonly long Now = AccountSigning.Now();

    [Fact]
    public void RelayCredential_FromTheFactory_IsAcceptedOnlyUnderItsOperatorAndWindow()
    {
        using var op = Signing.Key();
        var identity = JsonNode.Parse(RelayIdentityFactory.CreateIdentityJson(op, Now))!;
        var envelope = SignedEnvelope.FromJson(identity["credential"])!;

        var credential = RelayCredential.Verify(envelope, Signing.Public(op), Now);
        Assert.NotNull(credential);
        Assert.True(AccountSigning.IsP256PublicKey(credential.PublicKey));
        using var other = Signing.Key();
        Assert.Null(RelayCredential.Verify(envelope, Signing.Public(other), Now));
        // One past the expiry time is refused.
        Assert.Null(RelayCredential.Verify(envelope, Signing.Public(op), credential.Expires + 1));
        // Checked at Now - 301 the credential was issued 301 ahead of the clock, beyond the 300
        // allowed.
        Assert.Null(RelayCredential.Verify(envelope, Signing.Public(op), Now - 301));
        // A credential issued before the latest issue time already seen is refused.
        Assert.Null(RelayCredential.Verify(envelope, Signing.Public(op), Now, highestIssuedSeen: Now + 1));
    }

    /// <summary>
    /// Each row changes one of label, version or kind from the accepted LabelRelayId, 1,
    /// "relay-identity".
    /// </summary>
    [Theory]
    [InlineData(AccountSigning.LabelTicket, 1, "relay-identity")]
    [InlineData(AccountSigning.LabelRelayId, 2, "relay-identity")]
    [InlineData(AccountSigning.LabelRelayId, 1, "license-ticket")]
    public void RelayCredential_WithWrongLabelVersionOrKind_IsRefused(string label, int version, string kind)
    {
        using var op = Signing.Key();
        using var relay = Signing.Key();
        var envelope = Signing.Envelope(op, label, new JsonObject
        {
            ["v"] = version, ["kind"] = kind, ["publicKey"] = Convert.ToBase64String(Signing.Public(relay)),
            ["issued"] = Now, ["expires"] = Now + 3600,
        });
        Assert.Null(RelayCredential.Verify(envelope, Signing.Public(op), Now));
    }

    private static JsonObject TicketBody(byte[] deviceKey, long issued, long expires, string kind = LicenseTicket.Kind) => new()
    {
        ["v"] = 1, ["kind"] = kind, ["companyId"] = 3, ["companyCode"] = "ABCD", ["companyName"] = "회사",
        ["counselorId"] = 9, ["loginId"] = "kim", ["counselorName"] = "김상담", ["agentNumber"] = 4,
        ["certHash"] = Signing.Hex(1).ToUpperInvariant(), ["loginNo"] = "L1",
        ["devicePublicKey"] = Convert.ToBase64String(deviceKey),
        ["issued"] = issued, ["expires"] = expires, ["companyExpires"] = expires + 86400,
    };

    [Fact]
    public void LicenseTicket_IsReadFromARelaySignedBody_UntilItExpires()
    {
        using var relay = Signing.Key();
        using var device = Signing.Key();
        var envelope = Signing.Envelope(relay, AccountSigning.LabelTicket, TicketBody(Signing.Public(device), Now, Now + 3600));

        var ticket = LicenseTicket.Verify(envelope, Signing.Public(relay), Now);
        Assert.NotNull(ticket);
        // Agent number 4 comes back as two digits, "04".
        Assert.Equal("04", ticket.AgentDigits);
        // The upper-case hash in the body comes back in the case Signing.Hex produces.
        Assert.Equal(Signing.Hex(1), ticket.CertHash);
        Assert.Equal(Signing.Public(device), ticket.DevicePublicKey);
        Assert.False(ticket.MustChange);

        using var other = Signing.Key();
        Assert.Null(LicenseTicket.Verify(envelope, Signing.Public(other), Now));
        Assert.Null(LicenseTicket.Verify(envelope, Signing.Public(relay), Now + 3601));
        // allowExpired lets a ticket one second past its expiry through.
        Assert.NotNull(LicenseTicket.Verify(envelope, Signing.Public(relay), Now + 3601, allowExpired: true));
        var relabelled = Signing.Envelope(relay, AccountSigning.LabelLookup, TicketBody(Signing.Public(device), Now, Now + 3600));
        // The same body under another label is refused, so labels keep the signed kinds apart.
        Assert.Null(LicenseTicket.Verify(relabelled, Signing.Public(relay), Now));
    }

    [Fact]
    public void LicenseTicket_Parse_RefusesWrongKindMissingFieldsAndBadWindows()
    {
        using var relay = Signing.Key();
        var device = Signing.Public(relay);
        LicenseTicket? Parse(JsonObject body) => LicenseTicket.Parse(Signing.Envelope(relay, AccountSigning.LabelTicket, body));

        // The lifetime must be above zero and at most ValidSeconds; one second more is refused.
        Assert.NotNull(Parse(TicketBody(device, Now, Now + LicenseTicket.ValidSeconds)));
        Assert.Null(Parse(TicketBody(device, Now, Now + LicenseTicket.ValidSeconds + 1)));
        Assert.Null(Parse(TicketBody(device, Now, Now)));
        Assert.Null(Parse(TicketBody(device, Now, Now + 60, kind: "company-binding")));
        var missing = TicketBody(device, Now, Now + 60);
        missing.Remove("loginNo");
        Assert.Null(Parse(missing));
        var badKey = TicketBody(device, Now, Now + 60);
        badKey["devicePublicKey"] = "not base64!";
        Assert.Null(Parse(badKey));
        var badAgent = TicketBody(device, Now, Now + 60);
        badAgent["agentNumber"] = 100;
        Assert.Null(Parse(badAgent));
        // A body that is not JSON yields null rather than an exception.
        Assert.Null(LicenseTicket.Parse(new SignedEnvelope(Encoding.UTF8.GetBytes("{"), new byte[64])));
    }

    [Fact]
    public void CompanyBinding_IsAcceptedOnlyWithTheOperatorKeyAndItsOwnKind()
    {
        using var op = Signing.Key();
        var envelope = CompanyBinding.Create(op, "ABCD", "회사", Signing.Hex(2).ToUpperInvariant(), Now);
        var binding = CompanyBinding.Verify(envelope, Signing.Public(op));
        Assert.NotNull(binding);
        Assert.Equal(Signing.Hex(2), binding.CertHash);
        // The security code is derived from the bound certificate hash.
        Assert.Equal(AuthCrypto.SecurityCode(Convert.FromHexString(Signing.Hex(2))), binding.SecurityCode);

        using var other = Signing.Key();
        Assert.Null(CompanyBinding.Verify(envelope, Signing.Public(other)));
        // An empty key yields null rather than an exception.
        Assert.Null(CompanyBinding.Verify(envelope, []));
        // A lower-case code and hash give a binding that fails verification.
        Assert.Null(CompanyBinding.Verify(CompanyBinding.Create(op, "abcd", "회사", Signing.Hex(2), Now), Signing.Public(op)));
        var wrongKind = Signing.Envelope(op, AccountSigning.LabelCompanyBinding, new JsonObject
        {
            ["v"] = 1, ["kind"] = "lookup", ["companyCode"] = "ABCD", ["companyName"] = "회사",
            ["certHash"] = Signing.Hex(2), ["issued"] = Now,
        });
        Assert.Null(CompanyBinding.Verify(wrongKind, Signing.Public(op)));
    }

    [Fact]
    public void CompanyLookupResult_NeedsTheLookupLabelKindAndAFullHash()
    {
        using var relay = Signing.Key();
        JsonObject Body(string kind, string hash, int v = 1) => new()
        {
            ["v"] = v, ["kind"] = kind, ["companyCode"] = "ABCD", ["companyName"] = "회사", ["certHash"] = hash, ["issued"] = Now,
        };
        var ok = CompanyLookupResult.Verify(Signing.Envelope(relay, AccountSigning.LabelLookup, Body("lookup", Signing.Hex(3))), Signing.Public(relay));
        Assert.Equal("ABCD", ok?.CompanyCode);
        Assert.Null(CompanyLookupResult.Verify(Signing.Envelope(relay, AccountSigning.LabelCompanyBinding, Body("lookup", Signing.Hex(3))), Signing.Public(relay)));
        Assert.Null(CompanyLookupResult.Verify(Signing.Envelope(relay, AccountSigning.LabelLookup, Body("company-binding", Signing.Hex(3))), Signing.Public(relay)));
        Assert.Null(CompanyLookupResult.Verify(Signing.Envelope(relay, AccountSigning.LabelLookup, Body("lookup", Signing.Hex(3), v: 2)), Signing.Public(relay)));
        // 62 hex characters is one byte short of a full 32-byte hash.
        Assert.Null(CompanyLookupResult.Verify(Signing.Envelope(relay, AccountSigning.LabelLookup, Body("lookup", Signing.Hex(3)[..62])), Signing.Public(relay)));
    }

    [Fact]
    public void ServerList_RoundTripsThroughJson_AndRefusesBadLists()
    {
        using var op = Signing.Key();
        var entries = new[] { new ServerList.Entry("backup", "b.example:7701"), new ServerList.Entry("main", " a.example ") };
        var list = ServerList.FromJson(ServerList.Create(op, 5, Now, entries).ToJson().ToJsonString(), Signing.Public(op));
        Assert.NotNull(list);
        Assert.Equal(5, list.Serial);
        // Main is ordered before backup and the address is trimmed: " a.example " becomes
        // "a.example".
        Assert.Equal(new[] { "a.example", "b.example:7701" }, list.OrderedAddresses);
        Assert.Equal(list.Serial, ServerList.FromJson(list.ToJson(), Signing.Public(op))?.Serial);

        using var other = Signing.Key();
        Assert.Null(ServerList.Verify(list.Envelope, Signing.Public(other)));
        Assert.Null(ServerList.Verify(list.Envelope, []));
        // Serial 0, five repeats of one entry, an unknown role and an address with a space are
        // each refused.
        Assert.Null(ServerList.Verify(ServerList.Create(op, 0, Now, entries), Signing.Public(op)));
        Assert.Null(ServerList.Verify(ServerList.Create(op, 1, Now, Enumerable.Repeat(entries[1], 5)), Signing.Public(op)));
        Assert.Null(ServerList.Verify(ServerList.Create(op, 1, Now, [new("other", "a.example")]), Signing.Public(op)));
        Assert.Null(ServerList.Verify(ServerList.Create(op, 1, Now, [new("main", "a b")]), Signing.Public(op)));
        // Empty, wrongly shaped or non-JSON text yields null.
        Assert.Null(ServerList.FromJson("", Signing.Public(op)));
        Assert.Null(ServerList.FromJson("{\"body\":1}", Signing.Public(op)));
        Assert.Null(ServerList.FromJson("not json", Signing.Public(op)));
    }

    [Fact]
    public void SignedEnvelope_FromJson_RefusesMalformedAndOversizedBodies()
    {
        var envelope = new SignedEnvelope([1, 2, 3], [4, 5]);
        var back = SignedEnvelope.FromJson(envelope.ToJson());
        Assert.Equal(envelope.Body, back?.Body);
        Assert.Equal(envelope.Signature, back?.Signature);
        Assert.Null(SignedEnvelope.FromJson(null));
        Assert.Null(SignedEnvelope.FromJson(new JsonArray()));
        // The signature must be a string and the body valid base64.
        Assert.Null(SignedEnvelope.FromJson(new JsonObject { ["body"] = "AQID", ["sig"] = 5 }));
        Assert.Null(SignedEnvelope.FromJson(new JsonObject { ["body"] = "%%%", ["sig"] = "" }));
        // One byte over MaxBodyBytes is refused.
        var big = new SignedEnvelope(new byte[SignedEnvelope.MaxBodyBytes + 1], []);
        Assert.Null(SignedEnvelope.FromJson(big.ToJson()));
    }
}
