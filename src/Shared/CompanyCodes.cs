using System.Security.Cryptography;
using System.Text;

namespace ObvaRio.Shared;

/// <summary>
/// 회사 코드(표시용)와 접속 키.
///
/// <para><b>정규화가 곧 신원의 일부다.</b> 공백·하이픈·탭을 지우고 대문자로
/// 맞춘 뒤, 정해진 길이와 알파벳에 맞을 때만 받아들인다.
/// 알파벳은 헷갈리기 쉬운 글자를 뺐다.</para>
///
/// 로그인 아이디 정규화(<see cref="AccountRules.NormalizeLoginId"/>)는 별개다
/// — 그쪽은 사람이 직접 고르는 값이다.
/// </summary>
public static class CompanyCodes
{
    /// <summary>회사 코드: 영문 대문자 4자(I, O 제외 24자 알파벳, 24^4 = 331,776).</summary>
    public const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    public const int CodeLength = 4;

    /// <summary>
    /// 접속 키: 생성기만 접속 키를 만든다. 헷갈리는 글자(0 1 I L O)를 뺀 31자.
    /// 31^16 ≈ 7.3e23.
    /// </summary>
    public const string KeyAlphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
    public const int KeyLength = 16;

    /// <summary>보고 직접 치는 표시 코드 — 없으면 null.</summary>
    public static string? NormalizeCode(string? input)
    {
        var s = Strip(input);
        // Null or blank input strips to an empty string and fails the length check, giving null.
        // For example, "ab-cd" becomes "ABCD".
        return s.Length == CodeLength && s.All(CodeAlphabet.Contains) ? s : null;
    }

    public static string GenerateCode() => Random(CodeAlphabet, CodeLength);

    public static string? NormalizeKey(string? input)
    {
        var s = Strip(input);
        return s.Length == KeyLength && s.All(KeyAlphabet.Contains) ? s : null;
    }

    public static string GenerateKey() => Random(KeyAlphabet, KeyLength);

    /// <summary>표시용 — 4자리씩 끊는다.</summary>
    public static string FormatKey(string normalized)
        => string.Join('-', Enumerable.Range(0, normalized.Length / 4).Select(i => normalized.Substring(i * 4, 4)));

    private static string Strip(string? input)
    {
        var sb = new StringBuilder();
        foreach (var c in input ?? "")
        {
            // Only space, hyphen and tab are removed. Other whitespace, such as a newline, stays
            // in the string and fails the alphabet check.
            if (c is ' ' or '-' or '\t')
            {
                continue;
            }
            sb.Append(char.ToUpperInvariant(c));
        }
        return sb.ToString();
    }

    private static string Random(string alphabet, int length)
    {
        var chars = new char[length];
        for (var i = 0; i < length; i++)
        {
            // GetInt32 draws uniformly, so every symbol is equally likely. Four characters over 24
            // symbols give 331,776 codes.
            chars[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        }
        return new string(chars);
    }
}
