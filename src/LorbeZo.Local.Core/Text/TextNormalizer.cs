using System.Text;
using System.Text.RegularExpressions;
using LorbeZo.Local.Core.Ai;

namespace LorbeZo.Local.Core.Text;

public static partial class TextNormalizer
{
    /// <summary>NFC, Unix line ends, non-breaking and other odd spaces as plain spaces; null as "".</summary>
    public static string Normalize(string? text)
    {
        // Null and empty input both return "", so callers never receive null.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // CRLF is replaced before lone CR, so "\r\n" becomes one "\n", not two.
        var normalized = text.Normalize(NormalizationForm.FormC).Replace("\r\n", "\n").Replace('\r', '\n');
        return OddSpaceRegexFactory().Replace(normalized, " ");
    }

    /// <summary>Runs of spaces and tabs as one space, trimmed; line breaks stay.</summary>
    public static string CollapseWhitespace(string? text) =>
        string.IsNullOrEmpty(text) ? string.Empty : SpaceRunRegexFactory().Replace(text, " ").Trim();

    /// <summary>The form terms are looked up in: normalised, collapsed, lower case, without Polish marks.</summary>
    public static string ToNormalizedFoldedLookup(this string? text) =>
        CollapseWhitespace(FactGuard.Fold(Normalize(text)));

    /// <summary>
    /// Tabs are included, so after Normalize only spaces remain between words.
    /// </summary>
    [GeneratedRegex(@"[\u00A0\u2007\u202F\t]")]
    private static partial Regex OddSpaceRegexFactory();

    /// <summary>
    /// A single space or tab is left as is. Only runs of two or more are merged.
    /// </summary>
    [GeneratedRegex(@"[ \t]{2,}")]
    private static partial Regex SpaceRunRegexFactory();
}
