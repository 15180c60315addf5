using ObvaRio.Shared;

namespace ObvaRio.Tests.Shared;

public class TextRulesTests
{
    /// <summary>
    /// Without a port, 7700 is used. A bare IPv6 address without brackets keeps that default. Port
    /// 0, ports above 65535, an empty host and a host with a space are refused.
    /// </summary>
    [Theory]
    [InlineData("relay.example", true, "relay.example", 7700)]
    [InlineData(" relay.example:8000 ", true, "relay.example", 8000)]
    [InlineData("[::1]:9000", true, "::1", 9000)]
    [InlineData("::1", true, "::1", 7700)]
    [InlineData("[::1]x", false, "::1", 7700)]
    [InlineData(":80", false, "", 80)]
    [InlineData("host:0", false, "host", 0)]
    [InlineData("host:70000", false, "host", 70000)]
    [InlineData("a b", false, "a b", 7700)]
    [InlineData("", false, "", 7700)]
    public void RelayAddress_ParsesHostAndPort(string text, bool ok, string host, int port)
    {
        Assert.Equal(ok, RelayAddress.TryParse(text, out var h, out var p));
        // Host and port are compared only on success, so the expected values in the failing rows
        // are never checked.
        if (ok) Assert.Equal((host, port), (h, p));
    }

    [Fact]
    public void RelayAddress_NormalizesForComparison()
    {
        // The case of the host and the default port 7700 both drop out of the normalized form.
        Assert.Equal(RelayAddress.Normalize("Relay.Example"), RelayAddress.Normalize("relay.example:7700"));
        // Text that does not parse is still trimmed and lower-cased rather than refused.
        Assert.Equal("bad text", RelayAddress.Normalize(" Bad Text "));
    }

    [Fact]
    public void BuildDefaults_KeepsMainBeforeBackup_AndDropsUnknownOrBadEntries()
    {
        // Entries may be split by ';', '|' or ','. Names ignore case and surrounding spaces.
        // Unknown names, empty names, bad hosts and a name with no value are dropped, so neither
        // later "main" replaces the good one.
        var servers = BuildDefaults.Parse("backup=b.example:7701; MAIN = a.example |other=c.example,=d.example,main=bad host,main");
        // The result puts main before backup even though backup came first in the text.
        Assert.Equal(new[] { new ServerList.Entry("main", "a.example"), new ServerList.Entry("backup", "b.example:7701") }, servers);
        Assert.Empty(BuildDefaults.Parse(null));
    }

    [Fact]
    public void TextSafety_DropsControlFormatSurrogateAndPrivateChars_ThenCuts()
    {
        // Controls, zero-width and line separators, private-use characters and surrogate pairs are
        // removed and the ends are trimmed. The limit of 10 is not reached here.
        Assert.Equal("ab c", TextSafety.Clean(" a\u0000b\u200B\u2028 c\uE000😀 ", 10));
        // The newline is removed before the cut, so the three kept characters come from "abcdef".
        Assert.Equal("abc", TextSafety.Clean("a\nbcdef", 3));
        Assert.Equal("", TextSafety.Clean(null, 5));
    }

    [Fact]
    public void AccountRules_NormalizeIdsAndExplainWeakPasswords()
    {
        Assert.Equal("admin.1", AccountRules.NormalizeLoginId("  Admin.1 "));
        Assert.Null(AccountRules.NormalizeLoginId("ab"));
        Assert.Null(AccountRules.NormalizeLoginId("kim!"));
        Assert.Null(AccountRules.PasswordError("good1pass", "kim"));
        Assert.Equal("비밀번호는 8자 이상이어야 합니다.", AccountRules.PasswordError("a1", "kim"));
        Assert.Equal("비밀번호에는 영문과 숫자가 모두 들어가야 합니다.", AccountRules.PasswordError("abcdefgh", "kim"));
        // The comparison with the login id ignores case.
        Assert.Equal("비밀번호는 아이디와 같을 수 없습니다.", AccountRules.PasswordError("Kim12345", "kim12345"));
        Assert.Equal("너무 흔한 비밀번호입니다. 다른 비밀번호를 써 주세요.", AccountRules.PasswordError("Password1", "kim"));
    }

    [Fact]
    public void CompanyCodes_NormalizeOnlyTheirAlphabet()
    {
        // Hyphens and surrounding whitespace are dropped and letters are upper-cased.
        Assert.Equal("ABCD", CompanyCodes.NormalizeCode(" ab-cd\t"));
        Assert.Null(CompanyCodes.NormalizeCode("ABCI"));
        // A newline inside the code is refused rather than stripped like the outer whitespace.
        Assert.Null(CompanyCodes.NormalizeCode("AB\nCD"));
        Assert.Null(CompanyCodes.NormalizeCode(null));
        var key = CompanyCodes.GenerateKey();
        // A key formatted for display and then lower-cased must still normalize back to the
        // generated key.
        Assert.Equal(key, CompanyCodes.NormalizeKey(CompanyCodes.FormatKey(key).ToLowerInvariant()));
        // Replacing the last character of the key with 0 must make it invalid.
        Assert.Null(CompanyCodes.NormalizeKey(key[..15] + "0"));
        Assert.NotNull(CompanyCodes.NormalizeCode(CompanyCodes.GenerateCode()));
    }

    [Fact]
    public void FormatSize_PicksTheUnit()
    {
        Assert.Equal("512 B", FileNameSafety.FormatSize(512));
        Assert.Equal("1.5 KB", FileNameSafety.FormatSize(1536));
        Assert.Equal("3 MB", FileNameSafety.FormatSize(3 * 1024 * 1024));
        // 1024^3 * 5 / 4 = 1342177280 bytes. The long literal keeps the multiplication by 5 from
        // overflowing int.
        Assert.Equal("1.25 GB", FileNameSafety.FormatSize(1024L * 1024 * 1024 * 5 / 4));
    }
}
