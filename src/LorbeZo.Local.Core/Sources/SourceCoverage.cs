using LorbeZo.Local.Core.Documents;

namespace LorbeZo.Local.Core.Sources;

/// <summary>
/// Ktore strony dokumentu przeszly parsowanie wierszy. Zrodlo niekompletnie przeczytane
/// jest widoczne, a nie udawane za pelne.
/// </summary>
public sealed record SourceCoverage(
    int Pages,
    IReadOnlyList<int> UnreadPages,
    IReadOnlyList<int> WeakPages,
    int AnalyzedLines,
    int TotalLines,
    bool ByModel)
{
    /// <summary>
    /// Weak pages do not make coverage incomplete; only unread pages or unanalysed lines do.
    /// </summary>
    public bool Complete => UnreadPages.Count == 0 && AnalyzedLines >= TotalLines;

    public static SourceCoverage Of(DocumentText text, SourceAnalysis analysis)
    {
        // A null text gives zero pages and empty page lists instead of throwing.
        int pages = text?.Pages.Count ?? 0;
        // Confidence=0 oznacza brak pomiaru, Ocr z confidence<0.7 - slaba kopia.
        List<int> unread = text?.Pages.Where(p => p.Source == PageSource.Unread ||
            p.Source == PageSource.Ocr && p.Confidence == 0.0).Select(p => p.Number).ToList() ?? new();
        List<int> weak = text?.Pages.Where(p => p.Source == PageSource.Ocr &&
            p.Confidence is > 0 and < DocumentText.WeakPageConfidence).Select(p => p.Number).ToList() ?? new();

        // For legacy reports both counts become max(AnalyzedLines, 1). Example: 0 lines gives 1 of
        // 1, so Complete depends only on unread pages.
        return new SourceCoverage(
            Pages: pages, UnreadPages: unread, WeakPages: weak,
            analysis.LegacyItems != null ? Math.Max(analysis.AnalyzedLines, 1) : analysis.AnalyzedLines,
            analysis.LegacyItems != null ? Math.Max(analysis.AnalyzedLines, 1) : analysis.TotalLines, analysis.ByModel);
    }
}
