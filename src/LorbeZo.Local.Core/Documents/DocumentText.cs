namespace LorbeZo.Local.Core.Documents;

/// <summary>
/// Page coordinates. The box spans X to X+Width and Y to Y+Height.
/// </summary>
public sealed record TextBox(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// The smallest box around every given box. Example: (0,0,10,5) and (20,2,5,5) give (0,0,25,7).
    /// An empty sequence throws in Min, so callers pass at least one box.
    /// </summary>
    public static TextBox Union(IEnumerable<TextBox> boxes)
    {
        var list = boxes.ToList();
        var minX = list.Min(b => b.X);
        var minY = list.Min(b => b.Y);
        var maxX = list.Max(b => b.X + b.Width);
        var maxY = list.Max(b => b.Y + b.Height);
        return new(minX, minY, maxX - minX, maxY - minY);
    }
}

/// <summary>
/// Box is null for text without geometry, as in FromPlainText. A null Confidence is never treated
/// as noise.
/// </summary>
public sealed record TextLine(string Text, TextBox? Box, double? Confidence = null);

public sealed record TextPage(int Number, double Width, double Height, IReadOnlyList<TextLine> Lines, PageSource Source = PageSource.Text, double? Confidence = null);

public sealed record DocumentText(IReadOnlyList<TextPage> Pages, IReadOnlyList<string> Warnings)
{
    public const int MaxPages = 50;
    /// <summary>
    /// The OCR page limit of one pass. Pages beyond it stay Unread, each with its OcrLimitWarning.
    /// </summary>
    public const int MaxOcrPages = 20;

    /// <summary>Od tego progu tekst strony jest mocny.</summary>
    public const double ReliableConfidence = 0.85;
    /// <summary>
    /// An OCR page below this is marked Weak in the checklist's scan pages.
    /// </summary>
    public const double WeakPageConfidence = 0.7;
    /// <summary>Poniżej tego progu linia jest szumem — <see cref="ForModel"/> jej nie przekazuje.</summary>
    public const double NoiseConfidence = 0.4;

    /// <summary>Ostrzeżenie dziennika OCR dla strony odesłanej do następnej partii (<see cref="PagesForNextBatch"/>):
    /// dokładnie ta forma trafia do <see cref="Warnings"/>.</summary>
    public static string OcrLimitWarning(int page) =>
        $"Strona {page} wymaga rozpoznawania pisma — w jednym przebiegu rozpoznajemy najwyżej {MaxOcrPages} stron; odczytaj kolejną partię.";

    /// <summary>
    /// Counts a page even if all of its lines are below NoiseConfidence and ForModel would drop
    /// them.
    /// </summary>
    public bool HasText => Pages.Any(p => p.Lines.Count > 0);

    /// <summary>Strony zostawione nierozpoznane <b>tym przebiegiem OCR</b> (w kolejności stron) — te, o których
    /// mowa ostrzeżenie <see cref="OcrLimitWarning"/>. Przeczytane zwykłym tekstem PDF-a strony nie liczą się,
    /// choćby i po limicie.</summary>
    public IReadOnlyList<int> PagesForNextBatch() =>
        Pages.Where(p => p.Source == PageSource.Unread && Warnings.Contains(OcrLimitWarning(p.Number))).Select(p => p.Number).ToList();

    /// <summary>Dokleja rozpoznanie <b>następnej</b> partii stron do tego samego dokumentu.
    /// <list type="bullet">
    /// <item>poprzednia partia odczytała stronę, ta nie doszła do niej (limit) — zostaje poprzednia</item>
    /// <item>jest nowa odpowiedź — ona wygrywa w całości</item>
    /// </list>
    /// Zwrot to <b>nowy</b> <see cref="DocumentText"/>: rekord jest niezmienny.</summary>
    public DocumentText MergeBatch(DocumentText next)
    {
        // Page numbers must be unique within a batch, because ToDictionary throws on a repeat.
        var earlier = Pages.ToDictionary(p => p.Number);
        // The result has exactly next's pages. The earlier copy wins only where next left the page
        // Unread and the earlier batch had read it.
        var pages = next.Pages.Select(p => p.Source == PageSource.Unread && earlier.TryGetValue(p.Number, out var e) && e.Source != PageSource.Unread ? e : p).ToList();
        // Ostrzeżenia stron już rozpoznanych wylatują; ostrzeżenia limitu zostają tylko dla stron wciąż nierozpoznanych.
        var read = pages.Where(p => p.Source != PageSource.Unread).Select(p => p.Number).ToHashSet();
        // The trailing space in "Strona {n} " keeps page 2 from removing page 21's warning.
        // Distinct is there because both batches can carry the same warning.
        var warnings = Warnings.Concat(next.Warnings)
            .Where(w => !read.Any(n => w.StartsWith($"Strona {n} ", StringComparison.Ordinal) || w.StartsWith($"Tekst strony {n} ", StringComparison.Ordinal)))
            .Where(w => !w.StartsWith("Strona ", StringComparison.Ordinal) || !w.Contains("odczytaj kolejną partię", StringComparison.Ordinal)
                || pages.Any(p => p.Source == PageSource.Unread && w == OcrLimitWarning(p.Number)))
            .Distinct().ToList();
        return new(pages, warnings);
    }

    /// <summary>
    /// True for OCR pages and for pages left Unread: anything not read as plain PDF text.
    /// </summary>
    public bool HasScans => Pages.Any(p => p.Source != PageSource.Text);

    /// <summary>Tekst dla modelu — z numerami stron, bez renderu geometrii.</summary>
    public string ForModel() =>
        string.Join('\n', Pages.Select(p =>
            $"[s. {p.Number}]\n{string.Join('\n', p.Lines.Where(l => l.Confidence is not { } c || c >= NoiseConfidence).Select(l => l.Text))}"));

    /// <summary>Fallback dla zwykłego tekstu (Core nie umie w PdfPig — podaje to host, który go ma).</summary>
    public static DocumentText FromPlainText(string text) =>
        new([new TextPage(1, 0, 0, text.ReplaceLineEndings("\n").Split('\n')
            .Where(l => l.Trim().Length > 0).Select(l => new TextLine(l.Trim(), null)).ToList())], []);
}

public sealed record ChecklistSource(int Page, TextBox Box, string Quote, double? Confidence = null);
