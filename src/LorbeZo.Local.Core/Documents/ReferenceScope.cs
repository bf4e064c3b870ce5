using System.Globalization;
using System.Text.RegularExpressions;

using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Imports;
using LorbeZo.Local.Core.Units;

namespace LorbeZo.Local.Core.Documents;

/// <summary>
/// Reads a reference offer the way a person skims it: the scope is a list of
/// works, each with the quantity it names, and one reference can hold several
/// of them. Entirely local, pure functions, no model.
///
/// A line's look is not trusted on its own. The same reference arrives clean
/// from one tool and with text-layer noise from another, and the same line
/// wraps where the source had a line break and where the column simply ran
/// out. So a continuation is judged from where a line sits in its column,
/// with the text's own shape as the second check.
/// </summary>
public static partial class ReferenceScope
{
    public const int MaxLinesPerRequest = 80;

    /// <summary>
    /// How many lines of one file are worked over at most.
    /// </summary>
    public const int MaxLines = 160;

    /// <summary>
    /// Below this reach a line is judged to end where its text ended rather
    /// than where the column ended.
    /// </summary>
    public const double FullLine = 0.65;

    public static IReadOnlyList<ReferenceLine> Lines(DocumentText text) => Lines(text, MaxLines);

    /// <summary>
    /// Every line there is, in order, that carries a letter or a digit and was
    /// not read with low confidence. A line that carries neither is not kept,
    /// but a bullet on it is handed on to the next line that is.
    /// </summary>
    public static IReadOnlyList<ReferenceLine> Lines(DocumentText text, int maxLines)
    {
        var result = new List<ReferenceLine>();
        var pendingBullet = false;
        foreach (var page in text.Pages)
        {
            foreach (var line in page.Lines)
            {
                // A line with no confidence at all passes, since the pattern only fails a value
                // below the threshold.
                if (line.Confidence is < DocumentText.NoiseConfidence) continue;
                var (clean, bullet) = Clean(line.Text);
                if (!clean.Any(char.IsLetterOrDigit))
                {
                    // The bullet is held until the next kept line, then cleared once used.
                    pendingBullet |= bullet;
                    continue;
                }
                result.Add(new ReferenceLine(page.Number, line, clean, bullet || pendingBullet));
                pendingBullet = false;
                if (result.Count == maxLines) return result;
            }
        }
        return result;
    }

    /// <summary>
    /// A first guess at each line's role. A price word with a figure on the
    /// line is a price, and a term word is terms. A bulleted line is scope,
    /// and so is a line with lowercase words that follows scope; everything
    /// else is other.
    /// </summary>
    public static IReadOnlyList<LineRole> Guess(IReadOnlyList<ReferenceLine> lines)
    {
        var result = new List<LineRole>();
        var inScope = false;
        foreach (var line in lines)
        {
            var look = FactGuard.Fold(line.Text);
            // A price word alone is not enough; the line must also carry a digit.
            if (PriceWords().IsMatch(look) && line.Text.Any(char.IsDigit))
            {
                result.Add(LineRole.Price);
                inScope = false;
                continue;
            }
            // Terms and other lines leave inScope as it is; only a price line ends a run of scope.
            if (TermsWords().IsMatch(look)) result.Add(LineRole.Terms);
            else if (line.Bullet || (inScope && Words(line.Text).Count >= 1 && line.Text.Any(char.IsLower))) { result.Add(LineRole.Scope); inScope = true; }
            else result.Add(LineRole.Other);
        }
        return result;
    }

    /// <summary>
    /// Groups the lines by their roles: a stage line opens a stage, scope
    /// lines make up its items, each with the quantity it names, and party,
    /// terms and price lines are collected for the document as a whole.
    /// </summary>
    public static ReferenceReading Read(
        IReadOnlyList<ReferenceLine> lines, IReadOnlyList<LineRole> roles, bool byModel)
    {
        var stages = new List<ScopeStage>();
        var stageTitle = (string?)null;
        var stageSource = (ChecklistSource?)null;
        var items = new List<ScopeItem>();
        var current = (List<ReferenceLine>?)null;
        void EndItem()
        {
            if (current is { Count: > 0 })
            {
                // The item's lines are joined with single spaces before tidying, so its quantity
                // can be read across a wrap.
                var text = Tidy(string.Join(' ', current.Select(l => l.Text)));
                var (amount, unit) = QuantityIn(text);
                items.Add(new ScopeItem(text, amount, unit, SourceOf(current, text)));
            }
            current = null;
        }
        // The items are copied into the stage before the list is cleared for the next one.
        void EndStage() { EndItem(); if (items.Count > 0) stages.Add(new ScopeStage(stageTitle, stageSource!, [.. items])); items.Clear(); }

        var parties = new List<ReferenceLine>();
        var terms = new List<ReferenceLine>();
        var prices = new List<ReferenceLine>();
        // Where each line ends, as a share of the extent its page's scope
        // lines reach. A wrapped continuation reaches the far edge and a
        // short bullet does not, so this is what tells a continuation from
        // the next bullet when the text alone does not.
        var width = LineWidths(lines, roles);
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Lines beyond the end of roles count as other.
            var role = i < roles.Count ? roles[i] : LineRole.Other;
            // A stage line with no lowercase is treated as a title. It ends the open item and is
            // collected nowhere.
            if (role == LineRole.Stage && !line.Text.Any(char.IsLower)) role = LineRole.Title;
            switch (role)
            {
                case LineRole.Stage:
                    // A stage line that follows another with nothing beneath it yet
                    // is more of the same heading, so it extends that title rather
                    // than opening a stage with no items in it.
                    EndItem();
                    // No items since the last stage opened, so this line is more of that heading.
                    if (items.Count == 0 && stageTitle is not null && stageSource is not null)
                    {
                        stageTitle = $"{stageTitle} · {Tidy(line.Text)}";
                        // The quote and, on the same page, the box grow with the
                        // title; the rest of the source stays as it was.
                        stageSource = stageSource with
                        {
                            Quote = stageTitle,
                            Box = stageSource.Page == line.Page && stageSource.Box is not null && line.Line.Box is not null
                                ? TextBox.Union([stageSource.Box, line.Line.Box])
                                : stageSource.Box,
                        };
                        break;
                    }
                    EndStage();
                    stageTitle = Tidy(line.Text);
                    stageSource = SourceOf([line], stageTitle);
                    break;
                case LineRole.Scope or LineRole.Continuation:
                    if (current is not null && Continues(current, line, role, width)) current.Add(line);
                    else
                    {
                        EndItem();
                        current = [line];
                    }
                    break;
                default:
                    EndItem();
                    if (role == LineRole.Party) parties.Add(line);
                    if (role == LineRole.Terms) terms.Add(line);
                    if (role == LineRole.Price) prices.Add(line);
                    break;
            }
        }
        // Flushes the last open item and stage.
        EndStage();
        return new ReferenceReading(stages, Totals(prices), parties, terms, byModel);
    }

    /// <summary>
    /// Abbreviations that end a line as part of its text rather than as
    /// text-layer noise, so they are never stripped from it.
    /// </summary>
    private static readonly HashSet<string> KnownCapitals = new(StringComparer.Ordinal)
    { "VAT", "PLN", "EUR", "EPS", "XPS", "PVC", "PCV", "OSB", "PE", "PP", "PIR", "PUR", "MDF", "HDF", "GK", "CO", "CWU", "PN", "EN", "ISO", "BHP" };

    /// <summary>
    /// Whether a line carries on the item before it. A bullet never does and a
    /// continuation always does; an item left open (an unclosed bracket, a
    /// trailing comma, plus or dash, a joining word) takes the next line. Then
    /// the next line has to start in lowercase or with a digit, and the item's
    /// last line has to reach far enough across its column to have wrapped,
    /// or its reach is unknown.
    /// </summary>
    private static bool Continues(List<ReferenceLine> item, ReferenceLine line, LineRole role, Func<ReferenceLine, double?> width)
    {
        if (line.Bullet) return false;
        if (role == LineRole.Continuation) return true;
        var text = string.Join(' ', item.Select(l => l.Text)).TrimEnd();
        // More opening than closing brackets across the whole item, or a trailing comma, plus,
        // dash or joining word, means the item is unfinished. The next line joins it whatever its
        // case or reach.
        if (text.Count(c => c == '(') > text.Count(c => c == ')') || text.EndsWith(',') || text.EndsWith('+') || text.EndsWith('–') || text.EndsWith('-')
            || JoiningWord().IsMatch(FactGuard.Fold(text))) return true;
        // FirstOrDefault gives '\0' when there is no letter or digit, and that counts as neither
        // lowercase nor digit, so such a line never joins this way.
        if (!char.IsLower(line.Text.FirstOrDefault(char.IsLetterOrDigit))
            && !char.IsDigit(line.Text.FirstOrDefault(char.IsLetterOrDigit))) return false;
        var end = width(item[^1]);
        // With two or more lines already in the item, the wrap test is relaxed. For example, a
        // last line ending at 0.5 of the column carries on an item of two lines but not an item of
        // one. An unknown reach always lets the line join.
        return end is null or >= FullLine || (item.Count > 1 && end is >= 0.35);
    }

    /// <summary>Each line's reach as a share of the extent its page's scope
    /// lines span, from the leftmost start of their boxes to the rightmost
    /// end. Lines read from table rules do not set that extent. A line with
    /// no box, or on a page with no extent, has no reach.</summary>
    private static Func<ReferenceLine, double?> LineWidths(IReadOnlyList<ReferenceLine> lines, IReadOnlyList<LineRole> roles)
    {
        var columns = lines.Select((line, i) => (line, role: i < roles.Count ? roles[i] : LineRole.Other))
            .Where(x => x.role is LineRole.Scope or LineRole.Continuation && x.line.Line.Box is not null && !x.line.Line.Text.Contains('|'))
            .GroupBy(x => x.line.Page)
            .ToDictionary(g => g.Key, g => (left: g.Min(x => x.line.Line.Box!.X), right: g.Max(x => x.line.Line.Box!.X + x.line.Line.Box!.Width)));
        // The extent must have some width, or the division would be by zero; such a page gives no
        // reach. For example, with an extent from 50 to 550, a box at X 60 with width 300 reaches
        // (360 - 50) / 500 = 0.62.
        return line => line.Line.Box is { } box && columns.TryGetValue(line.Page, out var c) && c.right > c.left
            ? (box.X + box.Width - c.left) / (c.right - c.left)
            : null;
    }

    /// <summary>
    /// A checklist source that points at what it quotes: the page the quote
    /// starts on and the union of that page's line boxes. A quote made of
    /// several lines takes the lowest confidence any of them had.
    /// </summary>
    private static ChecklistSource SourceOf(IReadOnlyList<ReferenceLine> lines, string quote)
    {
        var page = lines[0].Page;
        var onPage = lines.Where(l => l.Page == page).Select(l => l.Line.Box).OfType<TextBox>().ToList();
        var confidence = lines.Select(l => l.Line.Confidence).OfType<double>().ToList();
        // The box is null when no line on the first page has one; the confidence is null when no
        // line has a value.
        return new ChecklistSource(page, onPage.Count == 0 ? null : TextBox.Union(onPage), quote, confidence.Count == 0 ? null : confidence.Min());
    }

    /// <summary>The quantity a text names: a positive number next to a known
    /// unit, taken only when there is exactly one such pair.</summary>
    public static (decimal? Amount, string? Unit) QuantityIn(string text)
    {
        var matches = AmountWithUnit().Matches(text)
            .Select(m => (Amount: ImportValues.ParseNumber(new SheetCell(m.Groups[1].Value), DecimalSeparator.Comma).Value, Unit: UnitCatalog.TryParse(m.Groups[2].Value, out var unit) ? unit.Code : null))
            .Where(a => a.Amount > 0 && a.Unit is not null).ToList();
        // Two or more pairs are ambiguous and give no quantity; for example, "tynk 12,5 m2" gives
        // 12.5 and no other pair.
        return matches.Count == 1 ? (matches[0].Amount, matches[0].Unit) : (null, null);
    }

    private static ReferenceTotals? Totals(IReadOnlyList<ReferenceLine> prices)
    {
        if (prices.Count == 0) return null;
        decimal? net = null, gross = null, vat = null;
        foreach (var line in prices)
        {
            var look = FactGuard.Fold(line.Text);
            // "VAT 23%" sets the rate to 23; a later rate on another price line replaces it.
            if (look.Contains("vat", StringComparison.Ordinal) && VatRate().Match(line.Text) is { Success: true } rate)
                vat = decimal.Parse(rate.Groups[1].Value, CultureInfo.InvariantCulture);
            // The rate is blanked out first, so its digits are not read as a money figure.
            var amounts = Amounts(VatRate().Replace(line.Text, " ")).ToList();
            if (amounts.Count == 0) continue;
            // A netto line gives the net figure and a brutto line the gross;
            // a VAT line whose figure is above the net is read as the gross
            // too. The first figure of each kind stands.
            if (look.Contains("netto", StringComparison.Ordinal)) net ??= amounts.Max();
            else if (look.Contains("brutto", StringComparison.Ordinal) || (look.Contains("vat", StringComparison.Ordinal) && amounts.Max() > net)) gross ??= amounts.Max();
        }
        // With no net, gross or rate found, there are no totals even when price lines exist.
        return net is null && gross is null && vat is null
            ? null : new ReferenceTotals(net, vat, gross, SourceOf(prices, string.Join(" · ", prices.Select(p => p.Text))));
    }

    /// <summary>The money figures in a line: thousands may be split by spaces
    /// and decimals follow a comma. Only figures of at least 100 are
    /// kept.</summary>
    private static IEnumerable<decimal> Amounts(string text) => AmountPattern().Matches(text)
        .Select(m => ImportValues.ParseNumber(new SheetCell(m.Value.Replace(" ", "").Replace("\u00A0", "")), DecimalSeparator.Comma).Value)
        .OfType<decimal>().Where(v => v >= 100);

    /// <summary>
    /// Strips table rules and the leading marker from a line: a drawn bullet
    /// becomes a flag the rules can use, and capitals stuck to the end of a
    /// line with lowercase text are dropped as noise unless they are a known
    /// abbreviation.
    /// </summary>
    public static (string Text, bool Bullet) Clean(string raw)
    {
        // " | " goes first, so a column rule between words leaves one space instead of two.
        var text = raw.Replace(" | ", " ").Replace('|', ' ').Trim();
        var marker = LeadingMarker().Match(text);
        // A marker made only of dots, quotes or commas is stripped, but it does not count as a
        // bullet.
        var bullet = marker.Success && marker.Value.Any(c => "*•+«»·-–—".Contains(c));
        text = text[marker.Length..];
        // An opening „ without a closing ” on the same line is half of a
        // quotation wrapped across lines, and is read as a comma.
        if (!text.Contains('”')) text = text.Replace('„', ',');
        text = Tidy(text);
        // Repeats, so several trailing capital groups can go, e.g. "tynk AB CD". It stops at a
        // known abbreviation, or when no lowercase text would be left before the group.
        while (TrailingNoise().Match(text) is { Success: true } noise
            && !KnownCapitals.Contains(noise.Groups[1].Value)
            && text[..noise.Index].Any(char.IsLower)) text = text[..noise.Index].TrimEnd();
        // Leading commas are dropped here, including one that came from an opening „.
        return (text.TrimStart(',', ' ', '.'), bullet);
    }

    /// <summary>
    /// Single spaces, no space before a comma or full stop, and one space
    /// after a comma that runs into a word.
    /// </summary>
    private static string Tidy(string text) => CommaBeforeWord().Replace(Spaces().Replace(text, " ")
        .Replace(" ,", ",").Replace(" .", "."), ", ").Trim();

    [GeneratedRegex(@",(?=\p{L})")] private static partial Regex CommaBeforeWord();
    private static List<string> Words(string text) => WordPattern().Matches(text).Select(m => m.Value).ToList();
    [GeneratedRegex(@"^[\s*•+«»·\-–—.„"",]+")] private static partial Regex LeadingMarker();
    /// <summary>
    /// Two to five capitals, Polish letters included, after whitespace at the very end of the line.
    /// </summary>
    [GeneratedRegex(@"\s([A-ZĄĆĘŁŃÓŚŹŻ]{2,5})$")] private static partial Regex TrailingNoise();
    [GeneratedRegex(@"\s+")] private static partial Regex Spaces();
    [GeneratedRegex(@"\p{L}{2,}")] private static partial Regex WordPattern();
    [GeneratedRegex(@"\b(netto|brutto|vat|razem|suma|kwota|wartosc|cena)\b")] private static partial Regex PriceWords();
    [GeneratedRegex(@"\b(platn\w*|przelew\w*|zaliczk\w*|transz\w*|termin\w*|waznosc\w*|realizacj\w*|gwaranc\w*)\b")] private static partial Regex TermsWords();
    /// <summary>
    /// Matched against the folded text of the whole item, so it only tests the item's last word.
    /// </summary>
    [GeneratedRegex(@"\b(z|ze|do|na|w|we|i|oraz|od|pod|dla|plus|lub|albo|bez)$")] private static partial Regex JoiningWord();
    /// <summary>
    /// The lookbehind keeps a match from starting inside a longer number or word. Longer units come
    /// before "m", so "m2" and "mb" are taken whole.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\d,.])(\d+(?:[.,]\d+)?)\s*(mb|m2|m²|m3|m³|szt\.?|kpl\.?|kg|godz\.?|t|m)(?![\p{L}\d²³])")]
    private static partial Regex AmountWithUnit();
    [GeneratedRegex(@"(\d{1,2})\s*%")] private static partial Regex VatRate();
    /// <summary>
    /// The grouped form comes first, so "12 300,50" is read as one figure rather than "12" and
    /// "300,50".
    /// </summary>
    [GeneratedRegex(@"\d{1,3}(?:[ \u00A0]\d{3})+(?:,\d{1,2})?|\d+(?:,\d{1,2})?")] private static partial Regex AmountPattern();
}
