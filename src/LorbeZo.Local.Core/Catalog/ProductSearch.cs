using System.Text.RegularExpressions;

using LorbeZo.Local.Core.Ai;

namespace LorbeZo.Local.Core.Catalog;

/// <param name="Product">The matched product.</param>
public sealed record ProductSearchHit(Product Product, double Rank);

/// <summary>
/// Shared vocabulary between a request and a catalogue entry: share of the product's words the request
/// contains, plus the digits they have in common.
/// </summary>
public static partial class NameMatch
{
    /// <summary>Least share of the product's words for a candidate to be proposed.</summary>
    public const double ProposalScore = 0.6;

    /// <summary>
    /// Example: text "rura stalowa 50", name "rura stalowy 50 mm" gives Score 1.0 (2 of 2 words),
    /// Numbers 1 and NameNumbers 1. "mm" is a stop word.
    /// </summary>
    public static Result Score(string text, string name)
    {
        var (textWords, textNumbers) = Split(text);
        var (nameWords, nameNumbers) = Split(name);

        // A name made only of stop words, single letters or numbers scores the default, zero, so
        // it is never proposed.
        if (nameWords.Count == 0)
            return default;

        // A product word counts once if any request word is alike, and one request word may cover
        // several product words.
        var matched = nameWords.Count(w => textWords.Any(t => Alike(w, t)));
        return new Result((double)matched / nameWords.Count,
            matched,
            nameNumbers.Count(textNumbers.Contains),
            nameNumbers.Count);
    }

    /// <summary>
    /// Best catalogue candidates for a request's parameters, in that order.
    ///
    /// Ranking is by score first, digits second - and only the tie is broken by digits.
    /// </summary>
    public static IReadOnlyList<T> Best<T>(string text, IEnumerable<T> candidates, Func<T, string> name, int take)
    {
        // Key is the name's words without its numbers, so the sizes of one product share a key.
        var scored = candidates
            .Select(c => (Candidate: c, Score: Score(text, name(c)), Key: string.Join(' ', Split(name(c)).Words)))
            .Where(static x => x.Score.IsProposal)
            .ToList();

        // A candidate whose name carries numbers, none of which the request has, is dropped when
        // another candidate with the same words does share a number with the request: it is the
        // same product in another size.
        var sized = scored.Where(static x => x.Score.Numbers > 0).Select(static x => x.Key).ToHashSet(StringComparer.Ordinal);

        // Kept when it shares a number, or its name has none, or no same-key candidate shares one.
        // Example: "rura 50" asked of "rura 40" and "rura 50" keeps only "rura 50".
        return scored
            .Where(x => x.Score.Numbers > 0 || x.Score.NameNumbers == 0 || !sized.Contains(x.Key))
            .OrderByDescending(static x => x.Score.Score)
            .ThenByDescending(static x => x.Score.Numbers)
            .Select(static x => x.Candidate)
            .Take(take)
            .ToList();
    }

    // Words are alike when they share a prefix of PrefixLength letters (or the whole shorter word),
    // so inflected forms join: "stalowy" / "stalowa". Folding is shared with FactGuard.Fold.
    internal static bool Alike(string a, string b)
    {
        // Example: "stalowy" and "stalowa" share 6 letters, at least 4, so they are alike. "ru"
        // and "rura" are alike because the whole shorter word matches. "rura" and "ruda" are not.
        var n = 0;
        while (n < a.Length && n < b.Length && a[n] == b[n])
            n += 1;

        return n >= Math.Min(PrefixLength, Math.Min(a.Length, b.Length));
    }

    private const int PrefixLength = 4;


    /// <summary>
    /// Words and digits apart, on one tokenisation. <see cref="StopWords"/> is applied to words only: a
    /// number is never a stop word.
    /// </summary>
    private static (List<string> Words, HashSet<string> Numbers) Split(string text)
    {
        var words = new List<string>();
        var numbers = new HashSet<string>(StringComparer.Ordinal);

        foreach (Match match in Token().Matches(FactGuard.Fold(text)))
        {
            var token = match.Value;
            // A decimal point becomes a comma, so "2.5" and "2,5" are one number.
            if (char.IsDigit(token[0]))
                numbers.Add(token.Replace('.', ','));
            else if (token.Length > 1 && !StopWords.Contains(token) && !words.Contains(token))
                words.Add(token);
        }

        return (words, numbers);
    }

    // Runs of letters; digits with an optional decimal part.
#pragma warning disable SYSLIB1045 // source generator (net10+)
    [GeneratedRegex("""\d+(?:[.,]\d+)?|\p{L}+""")]
    private static partial Regex Token();
#pragma warning restore SYSLIB1045

    // Prepositions, conjunctions and units that say nothing about which product is meant.
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "z", "ze", "i", "w", "we", "na", "do", "od", "pod", "dla", "oraz", "plus", "lub", "bez",
        "x", "gr", "cm", "mm", "m", "mb", "kg", "szt", "kpl", "typ"
    };

    /// <summary>
    /// Numbers counts the name's distinct numbers that the request also has, and NameNumbers counts
    /// all of them. Score is 0 to 1. With Matched at least 2, a one-word name is never a proposal.
    /// </summary>
    public readonly record struct Result(double Score, int Matched, int Numbers, int NameNumbers = 0)
    {
        /// <summary>At least <see cref="ProposalScore"/> of the product's words, and no fewer than two of them.</summary>
        public bool IsProposal => Score >= ProposalScore && Matched >= 2;
    }
}
