/*
 * Pulls a short specification phrase out of raw item text. After normalizing, it strips markdown
 * marks, standalone quantities and negotiation lines, then reduces the rest to words of letters
 * and digits. It keeps the leading words up to the end of the first run of tokens that mix letters
 * and digits.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LorbeZo.Local.Core.Text;

public static partial class SpecExtractor
{
    private static readonly Regex LetterRegex = LetterRegexFactory();
    private static readonly Regex MarkdownNoiseRegex = MarkdownNoiseRegexFactory();
    private static readonly Regex QtyTokenRegex = QtyTokenRegexFactory();
    private static readonly Regex NonLetterOrNumberRunRegex = NonLetterOrNumberRunRegexFactory();

    public static string Extract(string? rawText)
    {
        var normalized = TextNormalizer.Normalize(rawText);
        var cleaned = MarkdownNoiseRegex.Replace(normalized, " ");
        // Quantities are removed before punctuation collapses, so "12,5 m2" is still seen as one
        // quantity. The lookahead spares numbers glued to letters: "16 m" is removed but "16mm"
        // stays.
        cleaned = QtyTokenRegex.Replace(cleaned, " ");
        // The filter works line by line, so it must run while newlines still exist. After the next
        // step all lines merge into one, and a single keyword would drop the whole text.
        cleaned = NegotiationTerminologyFilter.Filter(cleaned);
        cleaned = NonLetterOrNumberRunRegex.Replace(cleaned, " ");
        cleaned = TextNormalizer.CollapseWhitespace(cleaned);

        // When no letters are left, the spec is empty.
        if (!LetterRegex.IsMatch(cleaned))
        {
            return string.Empty;
        }

        var tokens = cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var builder = new StringBuilder();
        var letterBearingTokenSeen = false;

        // Plain words are kept until a token with both letters and digits appears. After that only
        // such tokens continue, and the first plain word stops the loop: the tokens kabel, ydy,
        // 3x2mm, przewod give "kabel ydy 3x2mm".
        foreach (var token in tokens)
        {
            var hasLetterBearingSpec = HasLetterBearingSpec(token);
            if (letterBearingTokenSeen)
            {
                if (!hasLetterBearingSpec)
                {
                    break;
                }
            }

            if (builder.Length > 0)
            {
                builder.Append(' ');
            }

            builder.Append(token);
            letterBearingTokenSeen |= hasLetterBearingSpec;
        }

        return builder.ToString();
    }

    private static bool HasLetterBearingSpec(string token)
    {
        // True only when the token has at least one letter and at least one digit.
        var letterCount = token.Count(char.IsLetter);
        if (letterCount == 0)
        {
            return false;
        }

        return token.Any(char.IsDigit);
    }

    [GeneratedRegex(@"\p{L}+")]
    private static partial Regex LetterRegexFactory();

    [GeneratedRegex(@"[#*_>`~\[\]()|-]+")]
    private static partial Regex MarkdownNoiseRegexFactory();

    [GeneratedRegex(@"\d+(?:[.,]\d+)?\s*(?:m2|m²|m3|m³|mb|szt\.?|kpl\.?|kg|godz\.?|t|m|l)?(?![\p{L}\d])")]
    private static partial Regex QtyTokenRegexFactory();

    [GeneratedRegex(@"[^\p{L}\p{N}]+")]
    private static partial Regex NonLetterOrNumberRunRegexFactory();
}
