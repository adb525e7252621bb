/*
 * Applies the Windows command-line escaping rules for quotes and backslashes, so that the value
 * can sit inside a double-quoted argument.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace DocRelay.Client;

internal static partial class CommandArgsHelper
{
    [GeneratedRegex("(\\\\*)(\")")]
    private static partial Regex QuotesAndBackslashes();
    private static readonly MatchEvaluator EscapeQuotesAndBackslashes = match =>
            new StringBuilder()
                .Append(match.Groups[1].Value)
                .Append(match.Groups[1].Value)
                .Append('\\')
                .Append(match.Groups[2].Value)
                .ToString();


    [GeneratedRegex("(\\\\+)$")]
    private static partial Regex BackslashesAtEnd();
    private static readonly MatchEvaluator EscapeBackslashes = match =>
            new StringBuilder()
                .Append(match.Value)
                .Append(match.Value)
                .ToString();

    public static string EscapeQuotes(this string value)
    {
        // Each run of backslashes before a quote is doubled, and one more backslash is added
        // before the quote: a\"b becomes a\\\"b, and a lone " becomes \".
        value = QuotesAndBackslashes().Replace(value, EscapeQuotesAndBackslashes);
        // Trailing backslashes are doubled, so dir\ becomes dir\\.
        value = BackslashesAtEnd().Replace(value, EscapeBackslashes);
        return value;
    }
}
