using LorbeZo.Local.Core.Documents;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;

namespace LorbeZo.Local.Worker;

/// <summary>
/// Wydobywa tekst z pliku PDF wraz z jego położeniem wyrażonym w punktach PDF
/// (72 punkty na cal), z górnym lewym narożnikiem — czyli układem, w którym pracuje reszta programu.
/// </summary>
internal static class PdfText
{
    /// <summary>Maksymalna liczba słów przypadająca na jedną stronę.</summary>
    public const int MaxWordsPerPage = 20_000;

    /// <summary>Jeśli strona zawiera mniej liter i cyfr, uznaje się ją za skan.</summary>
    public const int ScanLetterThreshold = 20;

    /// <summary>
    /// Od tylu wypełnionych kształtów strona bez tekstu uchodzi za tekst zapisany jako grafika.
    /// </summary>
    public const int OutlinedTextShapes = 100;

    /// <summary>
    /// ocrFrom is a 1-based page number. With tessdata null, pages that need OCR stay Unread and
    /// each one gets a warning.
    /// </summary>
    public static DocumentText Extract(string path, string? tessdata = null, int ocrFrom = 1)
    {
        var warnings = new List<string>();
        var pages = new List<TextPage>();

        using var document = PdfDocument.Open(path, new ParsingOptions { UseLenientParsing = true, ClipPaths = false });
        if (document.NumberOfPages > DocumentText.MaxPages)
            warnings.Add($"Dokument ma {document.NumberOfPages} stron — odczytano pierwsze {DocumentText.MaxPages}.");

        PageOcr? ocr = null;
        byte[]? pdfBytes = null;
        var scannedPages = 0;

        try
        {
            // Pages past DocumentText.MaxPages are never opened. The warning above is the only
            // trace of them.
            for (var number = 1; number <= Math.Min(document.NumberOfPages, DocumentText.MaxPages); number++)
            {
                var page = document.GetPage(number);
                // Liczba słów na stronie jest ograniczona.
                var words = page.GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text))
                    .Take(MaxWordsPerPage).ToList();
                var letters = words.Sum(w => w.Text.Count(char.IsLetterOrDigit));

                // Tekst zapisany jako wypełnione kształty wektorowe odczytuje się tak jak skan.
                var outlinedText = page.Paths.Where(p => p.IsFilled).Sum(p => p.Count) >= OutlinedTextShapes;
                // A page counts as text when it has enough letters, or when it has neither
                // outlined text nor images and OCR would find nothing. For example, a page with 5
                // letters and no images is still read as text.
                if (letters >= ScanLetterThreshold || (!outlinedText && !page.GetImages().Any()))
                {
                    if (words.Count == 0)
                        warnings.Add($"Strona {number} nie zawiera tekstu.");
                    pages.Add(new TextPage(number, page.Width, page.Height,
                        Lines(words, page.Height), PageSource.Text));
                    continue;
                }

                // This check runs before the ocrFrom check, so pages before ocrFrom still get the
                // missing-data warning.
                if (tessdata is null || !File.Exists(Path.Combine(tessdata, "pol.traineddata")))
                {
                    warnings.Add(outlinedText
                        ? $"Tekst strony {number} zapisano jako grafikę — pobierz dane rozpoznawania pisma (Ustawienia → Lokalne AI), aby ją odczytać."
                        : $"Strona {number} to skan — pobierz dane rozpoznawania pisma (Ustawienia → Lokalne AI), aby ją odczytać.");
                    pages.Add(new TextPage(number, page.Width, page.Height, [], PageSource.Unread));
                    continue;
                }

                // Pages skipped here get no warning and do not count toward MaxOcrPages.
                if (number < ocrFrom)
                {
                    pages.Add(new TextPage(number, page.Width, page.Height, [], PageSource.Unread));
                    continue;
                }

                // Once the limit is reached, each later page that needs OCR gets its own warning.
                if (scannedPages >= DocumentText.MaxOcrPages)
                {
                    warnings.Add(DocumentText.OcrLimitWarning(number));
                    pages.Add(new TextPage(number, page.Width, page.Height, [], PageSource.Unread));
                    continue;
                }

                // The engine and the file bytes are created only when the first page needs OCR.
                // The finally block disposes the engine even if a page throws.
                ocr ??= new PageOcr(tessdata);
                pdfBytes ??= File.ReadAllBytes(path);

                var (recognized, meanConfidence) = ocr.Read(pdfBytes, number - 1, page.Width, page.Height);
                scannedPages++;
                // An outlined-text page with nothing recognised is recorded as Text with no lines,
                // not as Ocr.
                if (recognized.Count == 0 && outlinedText)
                {
                    warnings.Add($"Strona {number} nie zawiera tekstu.");
                    pages.Add(new TextPage(number, page.Width, page.Height, [], PageSource.Text));
                    continue;
                }

                pages.Add(new TextPage(number, page.Width, page.Height, recognized, PageSource.Ocr,
                    recognized.Count == 0 ? 0 : meanConfidence));
            }
        }
        finally
        {
            ocr?.Dispose();
        }

        return new DocumentText(pages, warnings);
    }

    /// <summary>Grupuje słowa w wiersze; szerokie odstępy oddzielają kwoty znakiem "|".</summary>
    private static List<TextLine> Lines(List<Word> words, double pageHeight)
    {
        // PdfPig measures y upward from the bottom, so it is flipped against the page height. On
        // an 842 pt page, a Top of 800 becomes 42.
        return LineBuilder.Build(words.Select(w => new WordBox(w.Text, w.BoundingBox.Left,
            pageHeight - w.BoundingBox.Top, w.BoundingBox.Right, pageHeight - w.BoundingBox.Bottom, null)));
    }
}
