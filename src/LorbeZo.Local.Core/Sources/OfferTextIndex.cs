/*
 * Ranks the blocks of an offer against a piece of text by how many short word stems they share,
 * and produces display excerpts and short hashes of blocks. Stems folds the text and keeps letter
 * runs of at least four characters that are not stop words. It cuts each run to five characters,
 * so "gwarancja" and "gwarancji" both become "gwara". Best scores each non-pricing block as the
 * share of query stems found in it and keeps the highest score at or above MinScore.
 */
using System.Collections.Frozen;
using System.Text.RegularExpressions;
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Documents;
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Core.Sources;

/// <summary>Searches the provided offer as untrusted evidence and never alters it.</summary>
public static partial class OfferTextIndex
{
    /// <summary>
    /// This is the lowest accepted share of query stems found in a block; with 4 query stems, 1 hit
    /// gives 0.25 and still qualifies.
    /// </summary>
    public const double MinScore = 0.25;
    public const int MaxExcerpt = 700;

    public static BlockMatch? Best(string text, OfferDocument offer)
    {
        var query = Stems(text);
        // An empty stem set yields no match, which also keeps the division below from dividing by
        // zero.
        if (query.Count == 0)
        {
            return null;
        }

        BlockMatch? best = null;
        foreach (var block in offer.Blocks.Where(block => !block.IsPricingTable))
        {
            var target = Stems(block.Markdown);
            var score = (double)query.Count(target.Contains) / query.Count;
            // A later block replaces the current best only when its raw score exceeds the stored
            // score, which has already been rounded to two decimals.
            if (score >= MinScore && (best is null || score > best.Score))
            {
                // Uses the block id as the title when no title is found in the markdown.
                best = new BlockMatch(block.Id, OfferBlockText.Title(block.Markdown) ?? block.Id,
                    Math.Round(score, 2));
            }
        }
        return best;
    }

    /// <summary>A compact paragraph of its offer block without markdown markers.</summary>
    public static string Excerpt(OfferBlock block)
    {
        var value = Markers().Replace(block.Markdown, " ");
        value = Spaces().Replace(value, " ").Trim();
        if (value.Length <= MaxExcerpt)
        {
            return value;
        }
        // Searches back from index 699 for a space so the cut falls between words; with no space,
        // the cut falls at exactly 700 characters.
        var cut = value.LastIndexOf(' ', MaxExcerpt - 1);
        return value[..(cut < 0 ? MaxExcerpt : cut)] + " …";
    }

    /// <summary>The block identity is independent of the API provider and display text.</summary>
    public static string BlockHash(OfferBlock block) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(block.Markdown.ReplaceLineEndings("\n").Trim())))[..16];

    public static HashSet<string> Stems(string text) =>
        Word().Matches(FactGuard.Fold(text))
            .Select(m => m.Value)
            .Where(w => w.Length >= 4 && !StopWords.Contains(w))
            .Select(w => w.Length > 5 ? w[..5] : w)
            .ToHashSet(StringComparer.Ordinal);

    [GeneratedRegex(@"\p{L}+")]
    private static partial Regex Word();

    [GeneratedRegex(@"[#*_>`~\[\]()|-]+")]
    private static partial Regex Markers();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    private static readonly HashSet<string> StopWords =
        new(StringComparer.Ordinal)
        {
            "oraz", "albo", "jest", "jako", "przez", "przy", "ktore", "ktora", "ktory", "takze", "tylko",
            "nalezy", "musi", "moze", "beda", "bedzie", "zostac", "zostanie", "wraz", "dla", "jego",
            "jej", "tego", "tych", "inne", "innych", "wszystkie", "kazdy", "kazda", "lub", "nie",
            "sie", "oferta", "oferty", "ofercie", "wykonawca", "wykonawcy", "zamawiajacy", "zamawiajacego"
        };
}
