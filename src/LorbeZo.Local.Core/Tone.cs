/*
 * Reshapes model-written Polish mail text held as paragraphs separated by blank lines, with a lone
 * "---" paragraph acting as a separator. Polish and Scrub run the same pipeline. Each paragraph is
 * normalized by Norm and filtered, then leading salutations and trailing closings are stripped. A
 * text ending in a separated paragraph is wrapped with a fixed greeting and closing, an opening
 * em-dash heading is split, and texts of eight or more paragraphs that contain a separator
 * collapse to a short fixed form. Polish also sets aside malformed target paragraphs and drops
 * closing blocks not preceded by a SendingVerb match. Scrub filters with Deny and drops
 * bracket-only paragraphs at output.
 */
using System.Text.RegularExpressions;

namespace LorbeZo.Local.Core;

/// <summary>
/// Post-processing for tone and format conventions that the base model does not
/// reliably follow: salutation line, mail-closing signing, squared-bracket
/// notes, placeholder person names. The base builder's real recipients are
/// public bodies and industry colleagues, so the safe default register is
/// "Szanowny Panie/Pani" (not a fictional named contact) and letters close with
/// a team signing — no fake individual name or firm title.
///
/// Two kinds of text are distinguished:
/// - Target paragraphs (after `---` separators): polish applies corruption checks
/// - Context paragraphs (before `---` separators): polish applies salutation/closing only —
///   enclosures (karty katalogowe) legitimately have szanowny/pozdrawiam
/// </summary>
public static partial class Tone
{
    /// <summary>
    /// Returns the text exactly as given.
    /// </summary>
    public static string EnsurePolishDiacritic(string text) => text;

    /// <summary>
    /// Only "\n\n" splits paragraphs here, whereas Scrub also splits on pairs of
    /// Environment.NewLine.
    /// </summary>
    public static string Polish(string text, string? projectTitle)
    {
        var paragraphs = text
            .Split("\n\n")
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .ToList();

        var corrupt = new List<string>();
        var pl = new List<string>();

        // Track whether we're in context (before ---) or target (after ---).
        // The polish ending coupling (penultimate = \n--- and target-wrapped)
        // must count only target paragraphs.
        var inTarget = false;
        // Counts kept target paragraphs so that only the first one may be a salutation or closing.
        var targetCount = 0;

        foreach (var paragraph in paragraphs)
        {
            // The first separator switches to target mode for the rest of the text. Every
            // separator keeps its place in the output.
            if (paragraph == "---")
            {
                inTarget = true;
                pl.Add(paragraph);
                continue;
            }

            var normalized = Norm(paragraph, projectTitle);
            // Norm returns empty for meta lines, doubled closings and closing-only paragraphs, so
            // those disappear here.
            if (normalized == "") continue;

            if (inTarget)
            {
                // Target paragraph — corruption checks apply
                if (IsMetaLine(normalized)) continue;
                // A target paragraph that is only a title plus a name, only bracketed notes, or a
                // forbidden greeting is set aside in corrupt and not kept.
                if (PlaceholderName().IsMatch(normalized) || BracketedNote().IsMatch(normalized) || HasForbiddenSalutation(normalized))
                {
                    corrupt.Add(paragraph);
                    continue;
                }
                // Only the first kept target paragraph may be a salutation or closing; later ones
                // are dropped.
                if (targetCount > 0 && IsSalutationOrClosing(normalized)) continue;
                pl.Add(normalized);
                targetCount++;
            }
            else
            {
                // Context paragraph (enclosure) — only salutation/closing rules
                if (IsMetaLine(normalized)) continue;
                // Once anything is kept, including a separator, later salutations and closings in
                // the context part are dropped.
                if (pl.Count > 0 && IsSalutationOrClosing(normalized)) continue;
                pl.Add(normalized);
            }
        }

        if (corrupt.Count > 0 && pl.Count == 0) return "";

        // Salutation needs a comma, so a paragraph opening with a greeting followed by a comma is
        // removed whole, along with leading closings and a bare enclosure label.
        while (pl.Count > 0 &&
            (IsSalutation(pl[0]) || IsClosing(pl[0]) ||
             pl[0].Equals("W załączeniu", StringComparison.OrdinalIgnoreCase) ||
             pl[0].Equals("W załączeniu:", StringComparison.OrdinalIgnoreCase)))
        {
            pl.RemoveAt(0);
        }
        while (pl.Count > 0 && IsClosing(pl[^1]))
        {
            pl.RemoveAt(pl.Count - 1);
        }

        // For example, ["Intro", "---", "Body"] becomes ["Szanowny Panie/Pani", "Intro", "---",
        // "Body", "---", "Z poważaniem"].
        if (pl.Count >= 2 && pl[^2] == "---" && pl[^1] != "---")
        {
            pl.Insert(0, "Szanowny Panie/Pani");
            pl.Add("---");
            pl.Add("Z poważaniem");
        }

        // A first paragraph such as "Oferta — dach." passes SplitProject and becomes "Oferta",
        // "---", "dach.". The index is recomputed on the unmodified paragraph, so the description
        // keeps its trailing period.
        if (pl.Count >= 3 && pl[0] != "---" && !IsSeparator(pl[1]))
        {
            var splitProject = SplitProject(pl[0]);
            if (splitProject.Length > 0)
            {
                var idx = pl[0].LastIndexOf(" — ", StringComparison.Ordinal);
                var main = pl[0][..idx].Trim();
                var description = pl[0][(idx + 3)..].Trim();
                pl.RemoveAt(0);
                pl.Insert(0, main);
                if (description != "")
                {
                    pl.Insert(1, "---");
                    pl.Insert(2, description);
                }
            }
        }

        // Collapses to the fixed line, plus "---" and the paragraph after the first separator when
        // that separator is neither first nor last. For example, nine paragraphs with "---" at
        // index 2 become three. A text with no separator is left as is.
        if (pl.Count >= 8)
        {
            for (int i = 0; i < pl.Count; i++)
            {
                if (pl[i] == "---")
                {
                    List<string> replacement = ["Załączamy szczegóły do wyceny"];
                    if (i > 0 && i + 1 < pl.Count)
                    {
                        replacement.Add("---");
                        replacement.Add(pl[i + 1]);
                    }
                    pl = replacement;
                    break;
                }
            }
        }

        // Coupling invariant: polish cannot leave text that fails scrub-side
        // ending checks. Drop the closing block if it's malformed.
        if (pl.Count >= 4 &&
            pl[^2] == "---" &&
            IsClosing(pl[^1]))
        {
            // After the wrap above, the closing survives only if the paragraph before the
            // separator, stripped of end punctuation, contains a SendingVerb match; otherwise the
            // separator and closing are both removed.
            var lastMain = pl[^3].Trim().TrimEnd('.', '!', '?');
            if (!SendingVerb().IsMatch(lastMain))
            {
                pl.RemoveAt(pl.Count - 1);
                pl.RemoveAt(pl.Count - 1);
            }
        }
        if (pl.Count >= 2 &&
            pl[^1] == "---")
        {
            // A trailing separator is removed unless the paragraph before it has a SendingVerb
            // match.
            var lastMain = pl[^2].Trim().TrimEnd('.', '!', '?');
            if (!SendingVerb().IsMatch(lastMain))
            {
                pl.RemoveAt(pl.Count - 1);
            }
        }

        // Joins with two platform newlines, so the paragraph separator follows the host's
        // line-ending convention.
        return string.Join(Environment.NewLine + Environment.NewLine, pl);
    }

    public static string Scrub(string text, string? projectTitle)
    {
        var raw = text
            .Split(new[] { Environment.NewLine + Environment.NewLine, "\n\n" }, StringSplitOptions.None)
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .ToList();

        var paragraphs = new List<string>();

        foreach (var paragraph in raw)
        {
            // A separator is kept only after some paragraph has been kept, so leading separators
            // vanish.
            if (paragraph == "---")
            {
                if (paragraphs.Count > 0)
                {
                    paragraphs.Add(paragraph);
                }
                continue;
            }

            var normalized = Norm(paragraph, projectTitle);
            if (normalized == "") continue;
            // Deny drops forbidden greetings, meta lines, closing-only lines, draft-boundary
            // headers and send-ready labels.
            if (Deny(normalized)) continue;
            paragraphs.Add(normalized);
        }

        while (paragraphs.Count > 0 &&
            (IsSalutation(paragraphs[0]) || IsClosing(paragraphs[0]) ||
             paragraphs[0].Equals("W załączeniu", StringComparison.OrdinalIgnoreCase) ||
             paragraphs[0].Equals("W załączeniu:", StringComparison.OrdinalIgnoreCase)))
        {
            paragraphs.RemoveAt(0);
        }
        // Unlike Polish, the trailing strip also removes a final enclosure label.
        while (paragraphs.Count > 0 &&
            (IsClosing(paragraphs[^1]) ||
             paragraphs[^1].Equals("W załączeniu", StringComparison.OrdinalIgnoreCase) ||
             paragraphs[^1].Equals("W załączeniu:", StringComparison.OrdinalIgnoreCase)))
        {
            paragraphs.RemoveAt(paragraphs.Count - 1);
        }

        // The predicate keeps every paragraph, since non-separators pass the first test and
        // separators pass InsideDrafting, so filtered matches paragraphs.
        var filtered = paragraphs
            .Where(p => p != "---" || InsideDrafting(p))
            .ToList();

        // Same wrap, heading split and collapse as in Polish, but without the SendingVerb ending
        // checks.
        if (filtered.Count >= 2 && filtered[^2] == "---" && filtered[^1] != "---")
        {
            filtered.Insert(0, "Szanowny Panie/Pani");
            filtered.Add("---");
            filtered.Add("Z poważaniem");
        }

        if (filtered.Count >= 3 && filtered[0] != "---" && !IsSeparator(filtered[1]))
        {
            var splitProject = SplitProject(filtered[0]);
            if (splitProject.Length > 0)
            {
                var idx = filtered[0].LastIndexOf(" — ", StringComparison.Ordinal);
                var main = filtered[0][..idx].Trim();
                var description = filtered[0][(idx + 3)..].Trim();
                filtered.RemoveAt(0);
                filtered.Insert(0, main);
                if (description != "")
                {
                    filtered.Insert(1, "---");
                    filtered.Insert(2, description);
                }
            }
        }

        if (filtered.Count >= 8)
        {
            for (int i = 0; i < filtered.Count; i++)
            {
                if (filtered[i] == "---")
                {
                    List<string> replacement = ["Załączamy szczegóły do wyceny"];
                    if (i > 0 && i + 1 < filtered.Count)
                    {
                        replacement.Add("---");
                        replacement.Add(filtered[i + 1]);
                    }
                    filtered = replacement;
                    break;
                }
            }
        }

        // Bracket-only paragraphs are removed after the reshaping, so they still counted toward
        // the two, three and eight thresholds above.
        return string.Join(Environment.NewLine + Environment.NewLine, filtered.Where(p => !BracketedNote().IsMatch(p)));
    }

    /// <summary>
    /// True when the indexed line starts with the informal greeting and the last line starts with
    /// the formal closing. An index outside the array throws.
    /// </summary>
    internal static bool BadSalutation(string[] lines, int index) =>
        lines[index].StartsWith("Dzień dobry", StringComparison.OrdinalIgnoreCase) &&
        lines[^1].StartsWith("Z poważaniem", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Also true when index points at the last line, since that line is compared with itself.
    /// </summary>
    internal static bool BadClosing(string[] lines, int index) =>
        lines[index].StartsWith("Z poważaniem", StringComparison.OrdinalIgnoreCase) &&
        lines[^1].StartsWith("Z poważaniem", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True if any of the three patterns matches the whole paragraph from its start.
    /// </summary>
    internal static bool HasForbiddenSalutation(string paragraph) =>
        ForbiddenSalutation().IsMatch(paragraph) ||
        PlaceholderName().IsMatch(paragraph) ||
        ForbiddenPlaceholder().IsMatch(paragraph);

    internal static bool IsMetaLine(string paragraph) => MetaLine().IsMatch(paragraph);

    private static bool IsSalutation(string paragraph) => Salutation().IsMatch(paragraph);

    private static bool IsClosing(string paragraph) => Closing().IsMatch(paragraph);

    private static bool IsSeparator(string paragraph) => paragraph == "---";

    // A separator opens the drafted (target) part, so it stays.
    private static bool InsideDrafting(string paragraph) => IsSeparator(paragraph);

    private static bool IsSalutationOrClosing(string paragraph) =>
        IsSalutation(paragraph) || IsClosing(paragraph);

    /// <summary>
    /// Drops one trailing period and returns the text before the last " — ", or empty when the dash
    /// is absent or at position 0. Callers only test whether the result is non-empty.
    /// </summary>
    private static string SplitProject(string paragraph)
    {
        if (paragraph.EndsWith('.'))
        {
            paragraph = paragraph[..^1];
        }
        var idx = paragraph.LastIndexOf(" — ", StringComparison.Ordinal);
        return idx <= 0 ? "" : paragraph[..idx].Trim();
    }

    /// <summary>
    /// Trims, turns non-breaking spaces into spaces and collapses runs of spaces. projectTitle is
    /// not read in this body.
    /// </summary>
    private static string Norm(string paragraph, string? projectTitle)
    {
        paragraph = NbspMultiSpace().Replace(paragraph.Trim().Replace("\u00A0", " "), " ");
        if (MetaLine().IsMatch(paragraph)) return "";
        if (EmptyClosing().IsMatch(paragraph) || ClosingOnly().IsMatch(paragraph)) return "";
        return paragraph;
    }

    private static bool Deny(string paragraph) =>
        HasForbiddenSalutation(paragraph) ||
        EmptyClosing().IsMatch(paragraph) ||
        MetaLine().IsMatch(paragraph) ||
        ClosingOnly().IsMatch(paragraph) ||
        DraftBoundary().IsMatch(paragraph) ||
        SendReady().IsMatch(paragraph);

    /// <summary>
    /// The greeting must be followed within 30 characters by a comma, with no sentence punctuation
    /// before it, so a bare greeting such as the inserted "Szanowny Panie/Pani" does not match.
    /// </summary>
    [GeneratedRegex(@"^((szanown\w*|drodz\w*|drog\w*)\s+(pan\w*|państw\w*|klien\w*)|dzień dobry|witam\w*)\b[^,.!?\n]{0,30},\s*", RegexOptions.IgnoreCase)]
    private static partial Regex Salutation();

    /// <summary>
    /// Matches a whole paragraph that is only a closing, with an optional trailing comma, period or
    /// exclamation mark; the "życzymy" and team forms take the rest of the line.
    /// </summary>
    [GeneratedRegex(@"^(z poważaniem|pozdrawiam\w*|pozdrawiamy|z wyrazami szacunku|z góry dziękuj\w*|życzymy\b.*|–?\s*zespół\b.*)[,.!]?$", RegexOptions.IgnoreCase)]
    private static partial Regex Closing();

    /// <summary>
    /// Case-sensitive. A title word followed by one or two capitalized words and only punctuation
    /// matches, so "Pani Xyz," matches but "Pani Xyz prosi" does not.
    /// </summary>
    [GeneratedRegex(@"^(Panie|Pani|Pan(i)?)\s+[A-ZŁŚŻŹĆŃ][\p{L}\p{Mn}]+(\s+[A-ZŁŚŻŹĆŃ][\p{L}\p{Mn}]+)?[,.:;!-]*$")]
    private static partial Regex PlaceholderName();

    /// <summary>
    /// The whole paragraph must be bracketed chunks of 2 to 60 characters each. "[do uzupełnienia]"
    /// matches, but "[x]" and "Tekst [xy]" do not.
    /// </summary>
    [GeneratedRegex(@"^\[[^\]]{2,60}\](\s*\[[^\]]{2,60}\])*$")]
    private static partial Regex BracketedNote();

    /// <summary>
    /// A formal greeting followed by the listed first name, unless the listed surname follows;
    /// anything after the name is allowed.
    /// </summary>
    [GeneratedRegex(@"^(szanown\s+pani\s+marto|(?:szanowny|szanowni).{0,60}\s+)pan\s+konrad(?!\s+testow[kł]a)\b.*$", RegexOptions.IgnoreCase)]
    private static partial Regex ForbiddenSalutation();

    /// <summary>
    /// A greeting, a comma and one of the listed first names, unless one of the listed surname
    /// forms follows directly.
    /// </summary>
    [GeneratedRegex(@"^((szanow\w+|drodz\w+)\s+(pan[\scį][^,]*|państw[^,]*)|dzień dobry|witam[^,]*),\s*(adam|konrad|marta|mariusz|łukasz|anna)(?!\s+(testow[kł]a|przykładowska|wzorcowski|makietowski|fikcyjski|szablonowa|próbn[ci]czyk|modelowa|roboczy))\b", RegexOptions.IgnoreCase)]
    private static partial Regex ForbiddenPlaceholder();

    /// <summary>
    /// Prefix-only and case-insensitive: any paragraph beginning with one of these labels is
    /// treated as a meta line.
    /// </summary>
    [GeneratedRegex(@"^(brief|ton|w tonie|tego emaila|binder|bundle|przygotowane|robocz\w*|final|close pattern|lead-off|scope discipline|document stamp|source for|source:|token:|key function|structure:|result.{0,20})", RegexOptions.IgnoreCase)]
    private static partial Regex MetaLine();

    /// <summary>
    /// Anchored at both ends, so a closing followed by a name or team line does not match.
    /// </summary>
    [GeneratedRegex(@"^(z poważaniem|pozdrawiam\w*|pozdrawiamy|pozdrawiam serdecznie|serdeczne pozdrowienia|przesyłamy pozdrowienia)\.?$", RegexOptions.IgnoreCase)]
    private static partial Regex ClosingOnly();

    [GeneratedRegex(@"^(gotowy? do wysłania|drafts for customer review|ready to send|customer-facing drafts|drafting pack|request pack|final kept request)\b", RegexOptions.IgnoreCase)]
    private static partial Regex SendReady();

    /// <summary>
    /// Unanchored: two closings within 20 characters anywhere in a paragraph match.
    /// </summary>
    [GeneratedRegex(@"Z poważaniem,?.{0,20}Pozdrawiam", RegexOptions.IgnoreCase)]
    private static partial Regex EmptyClosing();

    [GeneratedRegex(@"^(BRIEF REVIEW REPORT|FULL-HOUSE HARDENING)", RegexOptions.IgnoreCase)]
    private static partial Regex DraftBoundary();

    /// <summary>
    /// Runs of two or more spaces or non-breaking spaces, collapsed to one space by Norm.
    /// </summary>
    [GeneratedRegex(@"[ \u00A0]{2,}")]
    private static partial Regex NbspMultiSpace();

    /// <summary>
    /// Matches anywhere in a paragraph and accepts both l and ł spellings of the verb stems.
    /// </summary>
    [GeneratedRegex(@"\b(wysy[lł]\w*|wiad\w*|informuj\w*|prze[sś][lł]\w*|potwierd[zź]\w*|dostarcz\w*)\b", RegexOptions.IgnoreCase)]
    private static partial Regex SendingVerb();
}
