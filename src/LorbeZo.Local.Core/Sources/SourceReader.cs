using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Documents;

namespace LorbeZo.Local.Core.Sources;

// Reads a user's own pasted text into the two things a formalised source becomes: a checklist of
// requirements, and the user's requests. A deadline is only ever quoted from the text itself.
/// <summary>
/// Deterministic anchoring for pasted text. A line keeps its role for as long as the next one
/// continues it; only a line that opens a new block replaces it. <see cref="Guess"/> gives the
/// roles from the words alone, where no model has given them.
/// </summary>
public static partial class SourceReader
{
    // Bounded: at most this many lines are read; the total number of lines is still reported.
    public const int MaxLines = 800;

    // A month's name in any of its inflected forms, as written after a day number.
    private const string Months = @"stycz\w*|lut\w*|marc\w*|kwie\w*|maj\w*|czerw\w*|lip\w*|sierp\w*|wrze[sś]\w*|pa[zź]dziern\w*|listopad\w*|grud\w*";

    // The text's lines, bounded by MaxLines.
    public static IReadOnlyList<ReferenceLine> Lines(DocumentText text) =>
        ReferenceScope.Lines(text, MaxLines);

    /// <summary>
    /// Unbounded, unlike Lines, so the reading can report how many lines the paste had beyond
    /// MaxLines.
    /// </summary>
    public static int CountLines(DocumentText text) => ReferenceScope.Lines(text, int.MaxValue).Count;

    public static SourceLinesReading Read(IReadOnlyList<ReferenceLine> lines,
        IReadOnlyList<LineRole> roles, bool byModel, int totalLines)
    {
        // A line's owner is the role of the block it belongs to — a continuation keeps the role of
        // the line before it. A line owned by a checklist block is given to the reference reading
        // as no role at all.
        var owners = new LineRole[lines.Count];
        // Starts at Other, so a Continuation on the first line, with nothing before it to
        // continue, owns no block.
        var current = LineRole.Other;
        for (var i = 0; i < lines.Count; i++)
        {
            // Roles may be shorter than lines; a line with no role is read as Other rather than
            // failing.
            var role = i < roles.Count ? roles[i] : LineRole.Other;
            current = role is LineRole.Continuation ? current : role;
            owners[i] = current;
        }
        // The reference reading never sees a line owned by a checklist block, continuations
        // included. Other lines keep their own role, Continuation too.
        var given = lines.Select((_, i) =>
        {
            var role = i < roles.Count ? roles[i] : LineRole.Other;
            return IsChecklistRole(owners[i]) ? LineRole.Other : role;
        }).ToList();
        var reading = ReferenceScope.Read(lines, given, byModel);

        var requests = new List<SourceRequest>();
        var items = new List<SourceRequirementLine>();
        for (var i = 0; i < lines.Count; i++)
        {
            // This uses the line's own role, not its owner. A continuation reached here is
            // skipped, because a block that owns it has already consumed it.
            var role = i < roles.Count ? roles[i] : LineRole.Other;
            if (!IsChecklistRole(role)) continue;

            // The block: the line, then its own continuation while the roles keep saying so. A
            // continuation never opens a new one.
            var block = new List<ReferenceLine> { lines[i] };
            while (i + 1 < lines.Count && (i + 1 < roles.Count ? roles[i + 1] : LineRole.Other) is LineRole.Continuation)
                block.Add(lines[++i]);

            var text = Tidy(string.Join(' ', block.Select(l => l.Text)));
            // A dropped block is dropped whole, continuations with it. A block with no letter at
            // all, such as "1." or "—", gives no entry.
            if (ReferenceChecklistBuilder.LooksLikeInstruction(text)) continue;
            if (!text.Any(char.IsLetter)) continue;
            var source = SourceOf(block, text);

            // Only a Requirement reaches the deadline test. It becomes a Deadline when it quotes a
            // deadline phrase or its folded text carries a date word.
            if (role == LineRole.Request) requests.Add(new SourceRequest(text, source));
            else items.Add(new SourceRequirementLine(role switch
            {
                LineRole.Document => RequirementKind.Document,
                LineRole.Criterion => RequirementKind.Criterion,
                _ when DeadlinePhrase(text) is not null || DateWords().IsMatch(FactGuard.Fold(text))
                    => RequirementKind.Deadline,
                _ => RequirementKind.Requirement,
            }, text, source));
        }
        // totalLines may be lower than what was read, so the reported total never falls below
        // lines.Count.
        return new SourceLinesReading(reading, requests, items, lines.Count, Math.Max(totalLines, lines.Count));
    }

    /// <summary>
    /// The deterministic baseline for a model's read — used when the model is unavailable or gives
    /// no usable answer. Deliberately plain: whole lines that carry a request verb or an
    /// obligation sentence, with a lone heading as the scope signal.
    /// </summary>
    public static IReadOnlyList<LineRole> Guess(IReadOnlyList<ReferenceLine> lines)
    {
        // Lines this loop gives no role keep the role from ReferenceScope.Guess.
        var roles = ReferenceScope.Guess(lines).ToList();
        var section = LineRole.Other;
        for (var i = 0; i < lines.Count; i++)
        {
            var raw = lines[i].Text.Trim();
            var line = FactGuard.Fold(raw);
            if (raw.EndsWith(':'))
            {
                // A heading role holds for the whole section — until the next heading replaces it,
                // or a labelled line rules it out below. The heading itself keeps no role; a heading
                // that names no section is read as any other line.
                section = CriterionWords().IsMatch(line) ? LineRole.Criterion
                    : DocumentWords().IsMatch(line) ? LineRole.Document
                    : RequirementWords().IsMatch(line) ? LineRole.Requirement
                    : LineRole.Other;
                // A colon-ended line naming no section has already reset section to Other, so it
                // closes the previous section and is read on its own words.
                if (section != LineRole.Other)
                {
                    roles[i] = LineRole.Other;
                    continue;
                }
            }
            // A one-line "Label: value" ends the section, but its own words below can still give
            // it a role.
            if (Labelled().IsMatch(raw)) section = LineRole.Other;

            // Own words win over the section, in this order. A line with both document and
            // requirement words is a Document. A criterion needs a weight too, e.g. "cena 60 %" or
            // "20 pkt". Inside a Criterion section only a weighted line joins. Other sections need
            // a bullet or numbering like "1.", "12)" or "a)"; "A)" does not match. The first line
            // matching none of these ends the section.
            if (CriterionWords().IsMatch(line) && Weight().IsMatch(line)) roles[i] = LineRole.Criterion;
            else if (DocumentWords().IsMatch(line)) roles[i] = LineRole.Document;
            else if (RequirementWords().IsMatch(line)) roles[i] = LineRole.Requirement;
            else if (RequestWords().IsMatch(line)) roles[i] = LineRole.Request;
            else if (section is LineRole.Criterion ? Weight().IsMatch(line)
                : section is not LineRole.Other && (lines[i].Bullet || Numbered().IsMatch(raw)))
                roles[i] = section;
            else if (section is not LineRole.Other) section = LineRole.Other;
        }
        return roles;
    }

    /// <summary>
    /// A deadline or a filing period quoted from the text itself, without trailing punctuation,
    /// or null.
    /// </summary>
    public static string? DeadlinePhrase(string text)
    {
        var match = Deadline().Match(text);
        // Only the first match is kept. "do 3 lipca 2026 r." gives "do 3 lipca 2026 r".
        return match.Success ? match.Value.Trim().TrimEnd('.', ',', ';') : null;
    }

    /// <summary>Whether two pieces of text say the same thing, ignoring only case and spacing.</summary>
    public static bool SameText(string? a, string? b)
        => string.Equals(Normalized(a), Normalized(b), StringComparison.Ordinal);

    // A deadline answer may be quoted with more than its date ("złożyć do 3 lipca 2026" is the same
    // deadline as "do 3 lipca 2026"), and the words that surround it are never a fact of their own.
    // So a pair of quotes agrees when the deadline they quote is the same; where neither quotes one,
    // they agree only when they are the same text, as any other answer.
    public static bool SameDeadline(string? a, string? b)
    {
        // Two nulls agree; a null and a text never do.
        if (a is null || b is null) return a == b;
        if (SameText(a, b)) return true;
        // When only one side quotes a phrase, the other is compared whole, so it agrees only if it
        // is nothing but that same phrase.
        var quoted = DeadlinePhrase(a) ?? a;
        var other = DeadlinePhrase(b) ?? b;
        return SameText(quoted, other);
    }

    /// <summary>
    /// Any run of characters that is neither letter nor digit counts as one separator, so
    /// punctuation is ignored along with spacing.
    /// </summary>
    private static string Normalized(string? text) =>
        string.Join(' ', NonWord().Split(FactGuard.Fold(text)).Where(w => w.Length > 0));

    // A line's source is its place in the paste — one bounded region over the run of lines that
    // actually shaped the requirement (a grouped requirement may span several).
    private static ChecklistSource SourceOf(IReadOnlyList<ReferenceLine> lines, string quote)
    {
        // The region covers only lines on the block's first page, so a block across a page break
        // points at that page. Lines without a box add nothing, and no boxes give a null region.
        var page = lines[0].Page;
        var boxes = lines.Where(l => l.Page == page).Select(l => l.Line.Box)
            .OfType<TextBox>().ToList();
        // The weakest line sets the block's confidence, whatever its page; null when no line has
        // one.
        var confidences = lines.Select(l => l.Line.Confidence).OfType<double>().ToList();
        return new ChecklistSource(
            page,
            boxes.Count == 0 ? null : TextBox.Union(boxes),
            quote,
            confidences.Count == 0 ? null : confidences.Min());
    }

    private static string Tidy(string text) =>
        Spaces().Replace(text, " ").Replace(" ,", ",", StringComparison.Ordinal).Trim();

    /// <summary>
    /// Runs on the unfolded text, so spellings with and without diacritics are both listed. It
    /// takes three shapes: a preposition with a date, month or part of a month; a period "w ciągu N
    /// dni", optionally "od" plus 3–40 letters up to the next punctuation; or a bare dd.mm.yyyy
    /// date.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"\b(?:do|przed|najpóźniej do|nie później niż(?: do)?|od|po)\s+(?:dnia\s+)?(?:(?:końca|konca|połowy|polowy|początku|poczatku|pierwszej połowy|drugiej połowy)\s+(?:" + Months + @")(?:\s+\d{4}(?:\s*r\.?)?)?|\d{1,2}(?:\.\d{1,2}\.\d{2,4}|\s+(?:" + Months + @")(?:\s+\d{4}(?:\s*r\.?)?)?)|(?:" + Months + @")(?:\s+\d{4})?)|\b(?:w\s+ciągu|w\s+ciagu|w\s+terminie|w\s+okresie)\s+(?:do\s+)?\d+\s+(?:dni|dnia|tygodni\w*|tydzień|tydzien|miesi\w*)(?:\s+(?:roboczych|kalendarzowych))?(?:\s+od\s+[\p{L}\s]{3,40}?(?=[.,;]|$))?|\b\d{1,2}\.\d{1,2}\.\d{4}\s*r?\.?",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex Deadline();

    /// <summary>
    /// The patterns from here to Weight are written without diacritics and are matched against
    /// FactGuard.Fold output. Numbered and Labelled run on the raw line.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(termin\w*|data|dnia|do dnia)\b")]
    private static partial System.Text.RegularExpressions.Regex DateWords();

    [System.Text.RegularExpressions.GeneratedRegex(@"\b(prosz\w*|prosimy|chcial\w*|chcemy|chce\b|potrzebuj\w*|uwzgledni\w*|zalezy nam|ustalil\w*|ustalen\w*|zamawiam\w*|bede wdzieczn\w*)")]
    private static partial System.Text.RegularExpressions.Regex RequestWords();

    [System.Text.RegularExpressions.GeneratedRegex(@"\b(wymag\w*|termin skladania ofert|wykonawca (musi|zobowiazan\w*|zobowiaz\w*|powinien|zapewni\w*|udzieli\w*|przedstawi\w*)|obowiaz\w*|warunk\w* udzialu|nalezy (zapewnic|wykonac|przedstawic|uwzglednic))")]
    private static partial System.Text.RegularExpressions.Regex RequirementWords();

    [System.Text.RegularExpressions.GeneratedRegex(@"\b(do oferty (nalezy )?(dolacz|zalacz)\w*|nalezy (dolaczyc|zalaczyc|przedlozyc)|zalacznik\w* (nr|do oferty)|oswiadczeni\w* (o|wykonawcy)|zaswiadczeni\w*|odpis\w* z (krs|ceidg)|polis\w* oc|wykaz (robot|uslug|osob))")]
    private static partial System.Text.RegularExpressions.Regex DocumentWords();

    [System.Text.RegularExpressions.GeneratedRegex(@"\b(kryteri\w*|waga|wagi|punktacj\w*|ocena ofert)\b")]
    private static partial System.Text.RegularExpressions.Regex CriterionWords();

    [System.Text.RegularExpressions.GeneratedRegex(@"\d+\s*(%|pkt|punkt)")]
    private static partial System.Text.RegularExpressions.Regex Weight();
    [System.Text.RegularExpressions.GeneratedRegex(@"^(\d{1,2}[.)]|[a-z]\))\s")]
    private static partial System.Text.RegularExpressions.Regex Numbered();
    [System.Text.RegularExpressions.GeneratedRegex(@"^[\p{L} ]{3,40}:\s*\S")]
    private static partial System.Text.RegularExpressions.Regex Labelled();
    [System.Text.RegularExpressions.GeneratedRegex(@"[^\p{L}\p{N}]+")]
    private static partial System.Text.RegularExpressions.Regex NonWord();
    [System.Text.RegularExpressions.GeneratedRegex(@"\s+")]
    private static partial System.Text.RegularExpressions.Regex Spaces();

    // Whether a line's role makes it a checklist entry: a request, a requirement, a document or
    // a criterion.
    internal static bool IsChecklistRole(LineRole role)
        => role is LineRole.Request or LineRole.Requirement or LineRole.Document or LineRole.Criterion;
}

public sealed record WebBlock(string Kind, string Text);

public sealed record WebCapture(Uri RequestedUrl, Uri FinalUrl, string? Title, IReadOnlyList<WebBlock> Blocks, byte[]? Preview, DateTime FetchedAt);

/// <summary>A web page that could not be captured, with a message the user can act on.</summary>
public sealed class WebCaptureException : Exception
{
    public WebCaptureException(WebCaptureFailure failure, string message) : base(message) => Failure = failure;
    public WebCaptureFailure Failure { get; }

    /// <summary>
    /// Any failure not listed falls back to the connection-and-address message.
    /// </summary>
    public static WebCaptureException For(WebCaptureFailure failure) => new(failure, failure switch
    {
        WebCaptureFailure.Blocked => "Ten adres prowadzi do tego komputera lub sieci lokalnej — ze względów bezpieczeństwa go nie otwieramy.",
        WebCaptureFailure.LoginRequired => "Strona wymaga logowania. Zapisz ją jako PDF albo zrób zrzut ekranu i dodaj plik.",
        WebCaptureFailure.Challenge => "Strona wymaga potwierdzenia (np. CAPTCHA), zanim pokaże treść. Zapisz ją jako PDF albo zrób zrzut ekranu i dodaj plik.",
        WebCaptureFailure.Empty => "Na stronie nie ma tekstu do odczytania. Zapisz ją jako PDF albo zrób zrzut ekranu i dodaj plik.",
        WebCaptureFailure.NotFound => "Strona nie istnieje (błąd 404) — sprawdź adres.",
        WebCaptureFailure.Timeout => "Strona ładowała się zbyt długo. Spróbuj ponownie albo dodaj ją jako PDF lub zrzut ekranu.",
        _ => "Nie udało się pobrać strony — sprawdź połączenie z internetem i adres.",
    });
}
