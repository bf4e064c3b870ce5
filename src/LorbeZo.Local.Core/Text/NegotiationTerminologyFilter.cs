/*
 * Drops each line of a text that matches schedule or terms wording. Each line is folded by
 * ToNormalizedFoldedLookup and tested against two regexes, a "termin ..." heading pattern and a
 * bare keyword search, and both report NEGOTIATION_TERM. Filter keeps only the lines that neither
 * regex matches.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace LorbeZo.Local.Core.Text;

public static partial class NegotiationTerminologyFilter
{
    private static readonly ReadOnlyCollection<NegotiationTerminologyPattern> TerminologyPatterns;

    private static readonly Regex TermsHeadingRegex = TermsHeadingRegexFactory();
    private static readonly Regex NegotiationKeywordRegex = NegotiationKeywordRegexFactory();

    /// <summary>
    /// Static field initializers run before this body, so both regexes already exist here. The
    /// order of the array decides which pattern is tried first.
    /// </summary>
    static NegotiationTerminologyFilter()
    {
        var patterns = new List<NegotiationTerminologyPattern>();
        foreach (var regex in new[] { TermsHeadingRegex, NegotiationKeywordRegex })
        {
            patterns.Add(new NegotiationTerminologyPattern("NEGOTIATION_TERM", regex));
        }

        TerminologyPatterns = Array.AsReadOnly(patterns.ToArray());
    }

    public static string Filter(string? normalizedText)
    {
        if (string.IsNullOrWhiteSpace(normalizedText))
        {
            return string.Empty;
        }

        var kept = new List<string>();
        // Entries are trimmed and blank ones removed, so a trailing \r is stripped and the output
        // contains no empty lines.
        foreach (var raw in normalizedText.Split(
            ['\n'],
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (raw.ContainsDisallowedTerminology(out _))
            {
                continue;
            }

            kept.Add(raw);
        }

        return string.Join("\n", kept).Trim();
    }

    public static bool ContainsDisallowedTerminology(this string line, out string? terminologyCode)
    {
        // The regexes have no IgnoreCase option, so they test the folded form exactly as it is
        // returned.
        var normalized = line.ToNormalizedFoldedLookup();
        foreach (var pattern in TerminologyPatterns)
        {
            // The keyword regex matches unanchored substrings, so a line containing "determinacja"
            // is dropped because it holds "termin". Any heading match is also a keyword match, and
            // both patterns give the same code.
            if (!pattern.Matcher.IsMatch(normalized))
            {
                continue;
            }

            terminologyCode = pattern.TerminologyCode;
            return true;
        }

        terminologyCode = null;
        return false;
    }

    [GeneratedRegex(@"^\W*termin (realizacji|wykonania|dostawy|zakonczenia|prac)\b")]
    private static partial Regex TermsHeadingRegexFactory();

    [GeneratedRegex("harmonogram|warunk|termin")]
    private static partial Regex NegotiationKeywordRegexFactory();

    private sealed record NegotiationTerminologyPattern(string TerminologyCode, Regex Matcher);
}
