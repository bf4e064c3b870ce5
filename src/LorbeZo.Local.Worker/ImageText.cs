/*
 * Decodes the image with SkiaSharp, then either runs OCR on it as page 1 or, when Polish
 * recognition data is absent, returns an unread page with a message for the user.
 */
using LorbeZo.Local.Core.Documents;
using SkiaSharp;

namespace LorbeZo.Local.Worker;

/// <summary>
/// Odczytuje zdjęcie (PNG, JPEG) jako jedną stronę rozpoznaną przez OCR; współrzędne w pikselach zdjęcia.
/// </summary>
internal static class ImageText
{
    public static DocumentText Extract(string path, string? tessdata)
    {
        using var picture = SKBitmap.Decode(path)
            ?? throw new InvalidDataException("Plik nie jest obsługiwanym obrazem (PNG, JPEG).");

        // With no data folder or no pol.traineddata, the page keeps the picture size but has no
        // lines.
        if (tessdata is null || !File.Exists(Path.Combine(tessdata, "pol.traineddata")))
            return new DocumentText([new TextPage(1, picture.Width, picture.Height, [], PageSource.Unread)],
                ["Strona 1 to zdjęcie — pobierz dane rozpoznawania pisma (Ustawienia → Lokalne AI), aby ją odczytać."]);

        using var ocr = new PageOcr(tessdata);
        var (lines, meanConfidence) = ocr.ReadImage(picture);
        // Confidence is 0 when OCR finds no lines.
        return new DocumentText([new TextPage(1, picture.Width, picture.Height, lines, PageSource.Ocr,
            lines.Count == 0 ? 0 : meanConfidence)], []);
    }
}
