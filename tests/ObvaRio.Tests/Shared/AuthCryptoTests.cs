using ObvaRio.Shared;

namespace ObvaRio.Tests.Shared;

public class AuthCryptoTests
{
    /// <summary>
    /// Bytes 0 to 31 make the expected code readable: 00 01 gives "0001", and so on.
    /// </summary>
    private static readonly byte[] Hash = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();

    [Fact]
    public void AccessKeys_CarryTheAgentDigits_AndExplainEachWrongLength()
    {
        var key = AuthCrypto.NewAccessKey(7);
        // Agent 7 becomes the leading digits "07", then six more digits; 100 does not fit in two
        // digits.
        Assert.Matches("^07[0-9]{6}$", key);
        Assert.Throws<ArgumentOutOfRangeException>(() => AuthCrypto.NewAccessKey(100));
        // A space inside the eight digits is accepted.
        Assert.Null(AuthCrypto.AccessKeyFormatError("1234 5678"));
        // A hyphenated six-digit key gets the old-format message, not the length message.
        Assert.Equal(AuthCrypto.OldAccessKeyMessage, AuthCrypto.AccessKeyFormatError("123-456"));
        Assert.Equal("접속 키 8자리를 입력해 주세요.", AuthCrypto.AccessKeyFormatError("1234567"));
    }

    [Fact]
    public void SecurityCodes_AreShownInGroups_AndMatchOnlyTheirCertificate()
    {
        var code = AuthCrypto.SecurityCode(Hash);
        // The first 12 hash bytes in upper-case hex, in six groups of four characters.
        Assert.Equal("0001-0203-0405-0607-0809-0A0B", code);
        Assert.Null(AuthCrypto.SecurityCodeFormatError(code.ToLowerInvariant()));
        // Matching ignores case, spaces and grouping.
        Assert.True(AuthCrypto.SecurityCodeMatches(" 00010203 04050607 08090a0b ", Hash));
        Assert.False(AuthCrypto.SecurityCodeMatches(code, Hash.Reverse().ToArray()));
        Assert.False(AuthCrypto.SecurityCodeMatches("0001-0203", Hash));
    }

    [Fact]
    public void SecurityCodeFormatErrors_TellEmptyOldAndWrongCodesApart()
    {
        Assert.Equal("보안 코드를 입력해 주세요.", AuthCrypto.SecurityCodeFormatError(" - "));
        Assert.Equal("보안 코드를 입력해 주세요.", AuthCrypto.SecurityCodeFormatError(null));
        // Twelve hex digits count as the old format; 24 with a non-hex character are simply wrong.
        Assert.Equal(AuthCrypto.OldSecurityCodeMessage, AuthCrypto.SecurityCodeFormatError("0001-0203-0405"));
        Assert.StartsWith("보안 코드는 24자리", AuthCrypto.SecurityCodeFormatError("GGGG-0203-0405-0607-0809-0A0B"));
    }

    [Fact]
    public void Proofs_DifferByLabelKeyAndCertificate()
    {
        var client = AuthCrypto.NewNonce();
        var server = AuthCrypto.NewNonce();
        var proof = AuthCrypto.ClientProof("12345678", client, server, Hash);
        Assert.True(AuthCrypto.ProofEquals(proof, AuthCrypto.ClientProof("12345678", client, server, Hash)));
        // The same key, nonces and hash give different client and server proofs, so one cannot be
        // replayed as the other.
        Assert.False(AuthCrypto.ProofEquals(proof, AuthCrypto.ServerProof("12345678", client, server, Hash)));
        Assert.False(AuthCrypto.ProofEquals(proof, AuthCrypto.ClientProof("12345679", client, server, Hash)));
        Assert.False(AuthCrypto.ProofEquals(proof, AuthCrypto.ClientProof("12345678", client, server, AuthCrypto.NewNonce())));

        var secret = AuthCrypto.NewResumeSecret();
        var resume = AuthCrypto.ResumeClientProof(secret, client, server, Hash);
        Assert.False(AuthCrypto.ProofEquals(resume, AuthCrypto.ResumeServerProof(secret, client, server, Hash)));
        Assert.Equal(16, AuthCrypto.ResumeId(secret).Length);
    }
}
