using ObvaRio.Win7;

namespace ObvaRio.Shared;

/// <summary>
/// 로그인 아이디·비밀번호의 <b>모양</b> 규칙. 아이디 검사/정규화/허용문자/
/// 비밀번호 정책을 한 곳에 둔다.
/// </summary>
public static class AccountRules
{
    /// <summary>아이디는 3~32자(영문 소문자·숫자·_ . -), 저장·전송은 소문자로 정규화한다.</summary>
    public static string? NormalizeLoginId(string? input)
    {
        // Trimming and lowercasing happen before the length check, so "  Admin  " counts as the
        // 5-character "admin".
        var s = (input ?? "").Trim().ToLowerInvariant();
        if (s.Length is < 3 or > 32)
        {
            return null;
        }
        // Only ASCII letters and digits plus "_ . -" pass. Because the input was lowercased first,
        // uppercase input is accepted.
        if (!s.All(c => c is >= 'a' and <= 'z' || c is >= '0' and <= '9' || c is '_' or '.' or '-'))
        {
            return null;
        }
        return s;
    }

    /// <summary>
    /// 비밀번호 정책: 8~128자, 영문+숫자 혼합, 아이디와 같지 않아야 하고
    /// <see cref="CommonPasswords"/>에 있는 흔한 비밀번호는 거부한다.
    /// 위반이면 사용자에게 보여 줄 이유(String)를, 통과면 null을 준다.
    /// </summary>
    public static string? PasswordError(string password, string loginId)
    {
        // Both the under-8 and the over-128 cases return this same message.
        if (password.Length is < 8 or > 128)
        {
            return "비밀번호는 8자 이상이어야 합니다.";
        }
        if (!password.Any(Win7Compat.IsAsciiLetter) || !password.Any(Win7Compat.IsAsciiDigit))
        {
            return "비밀번호에는 영문과 숫자가 모두 들어가야 합니다.";
        }
        // The comparison ignores case, so "Alice123" is rejected for the login "alice123".
        if (string.Equals(password, loginId, StringComparison.OrdinalIgnoreCase))
        {
            return "비밀번호는 아이디와 같을 수 없습니다.";
        }
        // The set uses a case-insensitive comparer, so "Password1" matches "password1".
        if (CommonPasswords.Contains(password))
        {
            return "너무 흔한 비밀번호입니다. 다른 비밀번호를 써 주세요.";
        }
        return null;
    }

    /// <summary>
    /// 8자 이상 조건을 통과해도 매우 흔한 선택이면 실제 사이버 보안은 약하다.
    /// 대소문자를 가리지 않고 비교한다.
    /// </summary>
    public static readonly HashSet<string> CommonPasswords = new(StringComparer.OrdinalIgnoreCase)
    {
        "password1", "password12", "password123", "password1234",
        "passw0rd", "p@ssw0rd1",
        "qwerty123", "qwerty1234", "qwer1234", "1234qwer", "1q2w3e4r", "1q2w3e4r5t",
        "q1w2e3r4", "q1w2e3r4t5", "abcd1234", "1234abcd", "abc12345", "abc123456",
        "asdf1234", "zxcv1234", "qwe12345", "asd12345", "a1234567", "a12345678",
        "12345678a", "123456789a", "admin123", "admin1234", "test1234",
        "welcome1", "iloveyou1", "letmein1", "love1234", "korea123",
        "telbenex123", "telbenex1234", "sample123", "guest1234",
    };
}
