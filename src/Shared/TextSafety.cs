/*
 * Keeps at most maxChars accepted UTF-16 units and trims the result; null or empty input gives an
 * empty string. Because surrogate halves are dropped, characters outside the Basic Multilingual
 * Plane disappear entirely.
 */
using System;
using System.Globalization;
using System.Text;

namespace ObvaRio.Shared;

/// <summary>
/// 원격에서 받은 텍스트를 정제한다.
/// 줄·문단 구분자, 제어·서식 문자, 서로게이트와 사용자 정의 문자는 전부 제거한다.
/// </summary>
public static class TextSafety
{
    public static string Clean(string? text, int maxChars)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        var sb = new StringBuilder(Math.Min(text.Length, maxChars));
        foreach (var ch in text)
        {
            if (sb.Length >= maxChars)
            {
                break;
            }

            var category = CharUnicodeInfo.GetUnicodeCategory(ch);
            var unsafeChar = category is UnicodeCategory.LineSeparator
                or UnicodeCategory.ParagraphSeparator
                or UnicodeCategory.Control
                or UnicodeCategory.Format
                or UnicodeCategory.Surrogate
                or UnicodeCategory.PrivateUse;
            if (!unsafeChar)
            {
                sb.Append(ch);
            }
        }

        // Trimming happens after the cap, so leading spaces count toward it: "  ab" with maxChars
        // 3 keeps "  a" and returns "a".
        return sb.ToString().Trim();
    }
}
