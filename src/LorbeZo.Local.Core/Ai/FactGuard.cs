using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using LorbeZo.Local.Core.Services;

namespace LorbeZo.Local.Core.Ai;

/// <summary>
/// Checks a model's text against the facts it was given: every figure must come from the
/// facts (or the selection a rewrite started from), amounts of money are never written by
/// the model, and guarantees, discounts or norms appear only when the facts name them.
/// Comparisons run on folded text: lower case without Polish marks.
/// </summary>
public static partial class FactGuard
{
    /// <summary>Lower case without diacritics ("Płatność" → "platnosc").</summary>
    public static string Fold(string text)
    {
        // Lowering comes before the ł swap so "Ł" is caught too. ł is replaced by hand because
        // FormD does not split it into a base letter and a mark.
        var decomposed = text.ToLowerInvariant().Replace('ł', 'l').Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// The figures in a text, each in one form: no thousands spaces, decimal comma, no
    /// trailing decimal zeros ("1 200,50" → "1200,5"). Digits glued to a letter ("m2") are not figures.
    /// </summary>
    public static IEnumerable<string> Numbers(string text)
    {
        foreach (Match match in Number().Matches(text))
        {
            // A dot becomes a comma, so "1.5" and "1,5" compare equal. A dot used as a thousands
            // mark ("1.200") ends up as "1,2".
            var value = match.Value.Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "").Replace('.', ',');
            if (value.Contains(','))
                value = value.TrimEnd('0').TrimEnd(',');
            yield return value;
        }
    }

    /// <summary>The phrase's words occur, in order and side by side, among the text's words.</summary>
    public static bool PhraseOccursIn(string phrase, string text)
    {
        var needle = Words(phrase);
        // A phrase with no letters or digits never occurs.
        if (needle.Length == 0) return false;
        var haystack = Words(text);
        for (var start = 0; start + needle.Length <= haystack.Length; start++)
            if (haystack.AsSpan(start, needle.Length).SequenceEqual(needle)) return true;
        return false;
    }

    /// <summary>The quote occurs in the source as written, ignoring case, Polish marks and spacing.</summary>
    public static bool QuoteOccursIn(string quote, string source)
    {
        var needle = Spaces().Replace(Fold(quote), " ").Trim();
        // Whitespace runs become one space on both sides, so line breaks in the source do not stop
        // a match. An empty quote is never found.
        return needle.Length > 0 && Spaces().Replace(Fold(source), " ").Contains(needle, StringComparison.Ordinal);
    }

    /// <summary>
    /// Every word of the name is a form of a quoted word: they share the first four letters
    /// (or the whole shorter word), so "Dostawa materiałów" keeps to "dostawę materiałów".
    /// </summary>
    public static bool NameKeepsTo(string name, string quote)
    {
        var quoted = Words(quote);
        var words = Words(name);
        // A name with no words is not accepted.
        return words.Length > 0 && words.All(w => quoted.Any(q => Catalog.NameMatch.Alike(w, q)));
    }

    /// <summary>Checks a generated section against the offer's facts.</summary>
    public static IReadOnlyList<Violation> CheckGenerated(string text, string facts)
    {
        var violations = new List<Violation>();
        // Amounts are taken out first, so each is reported once, as a price, and not again as an
        // invented figure. With no allowed text, every amount is a violation.
        var withoutMoney = Money(text, "", violations);
        var known = Numbers(facts).ToHashSet(StringComparer.Ordinal);
        // Figures are compared as normalized strings, so "1 200" and "1200" are the same. Each
        // figure is reported once.
        foreach (var number in Numbers(withoutMoney).Distinct(StringComparer.Ordinal))
            if (!known.Contains(number))
                violations.Add(new Violation(ViolationKind.InventedNumber, number,
                    $"Liczba „{number}” nie występuje w danych oferty."));
        // Commitments receives the raw text, money included, and folds it itself.
        Commitments(text, Fold(facts), violations);
        return violations;
    }

    /// <summary>
    /// Checks a rewrite: a figure must already be in the selection; one that only the facts
    /// hold is a changed quantity, one that nothing holds is invented.
    /// </summary>
    public static IReadOnlyList<Violation> CheckRewrite(string selection, string text, string facts)
    {
        var violations = new List<Violation>();
        // In a rewrite, an amount is allowed only if the selection already holds it. The facts do
        // not allow it.
        var withoutMoney = Money(text, selection, violations);
        var inSelection = Numbers(selection).ToHashSet(StringComparer.Ordinal);
        var inFacts = Numbers(facts).ToHashSet(StringComparer.Ordinal);
        foreach (var number in Numbers(withoutMoney).Distinct(StringComparer.Ordinal))
        {
            // The selection is checked before the facts, so a figure that is in both is accepted.
            if (inSelection.Contains(number)) continue;
            violations.Add(inFacts.Contains(number)
                ? new Violation(ViolationKind.DisallowedQuantity, number,
                    $"Liczba „{number}” jest w danych oferty, ale nie było jej w zaznaczonym fragmencie.")
                : new Violation(ViolationKind.InventedNumber, number,
                    $"Liczba „{number}” nie występuje ani w zaznaczonym fragmencie, ani w danych oferty."));
        }
        Commitments(text, Fold(selection + "\n" + facts), violations);
        return violations;
    }

    // Amounts of money the allowed text does not already hold; returns the text without them.
    private static string Money(string text, string allowed, List<Violation> violations)
    {
        var foldedAllowed = Fold(allowed);
        foreach (Match match in MoneyFilter.MoneyRegex().Matches(text))
            if (!foldedAllowed.Contains(Fold(match.Value), StringComparison.Ordinal))
                violations.Add(new Violation(ViolationKind.InventedPrice, match.Value,
                    $"Kwota „{match.Value}” w tekście: ceny podaje tabela wyceny."));
        // Amounts are replaced by a space rather than removed, so digits on both sides cannot join
        // into a new figure.
        return MoneyFilter.MoneyRegex().Replace(text, " ");
    }

    private static void Commitments(string text, string foldedSources, List<Violation> violations)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Matching runs on folded text, so the reported value is the folded word, without Polish
        // marks.
        foreach (Match match in Commitment().Matches(Fold(text)))
        {
            var stem = match.Groups["stem"].Value;
            // There is one violation per stem, however many forms of it the text uses.
            if (!seen.Add(stem)) continue;
            // The stem must begin a word in the sources but may end in any form, so "gwaranc" is
            // covered by "gwarancji".
            if (Regex.IsMatch(foldedSources, $@"\b{Regex.Escape(stem)}")) continue;
            violations.Add(new Violation(ViolationKind.InventedCommitment, match.Value,
                $"Zobowiązanie „{match.Value}” nie występuje w danych oferty."));
        }
    }

    private static string[] Words(string text) =>
        Word().Matches(Fold(text)).Select(m => m.Value).ToArray();

    [GeneratedRegex(@"(?<![\p{L}\d])(?:\d{1,3}(?:[ \u00A0\u202F]\d{3})+|\d+)(?:[.,]\d+)?")]
    private static partial Regex Number();

    [GeneratedRegex(@"[\p{L}\d]+")]
    private static partial Regex Word();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    // Guarantees, warranties, discounts, certificates and norms: promises the model may only repeat.
    [GeneratedRegex(@"\b(?<stem>gwaranc|rekojm|rabat|upust|znizk|certyfikat|atest|aprobat|norm(?=(a|y|ie|e|ami|om|ach|ą)?\b)|pn-en)\w*")]
    private static partial Regex Commitment();
}
