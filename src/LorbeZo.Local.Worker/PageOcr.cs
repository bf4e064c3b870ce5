using System.Globalization;
using System.Runtime.InteropServices;
using LorbeZo.Local.Core.Documents;
using PDFtoImage;
using SkiaSharp;
using TesseractOCR;
using TesseractOCR.Enums;
using TesseractOCR.Pix;

namespace LorbeZo.Local.Worker;

/// <summary>
/// Rozpoznaje pismo stron skanowanych i zdjęć. Działa na Windows.
/// </summary>
internal sealed class PageOcr : IDisposable
{
    /// <summary>
    /// The same value sets the render resolution and Tesseract's user_defined_dpi, so the two must
    /// stay equal. At 300 dpi an A4 page of 595 x 842 points renders to about 2480 x 3508 pixels.
    /// </summary>
    public const int Dpi = 300;
    private readonly Engine _engine;

    public PageOcr(string tessdataFolder)
    {
        _engine = CreateEngine(tessdataFolder);
    }

    private static Engine CreateEngine(string tessdata)
    {
        // Language.Polish needs pol.traineddata in the given folder. PdfText checks that this file
        // exists before it builds a PageOcr.
        var engine = new Engine(tessdata, Language.Polish, EngineMode.LstmOnly);
        engine.SetVariable("user_defined_dpi", Dpi.ToString(CultureInfo.InvariantCulture));
        return engine;
    }

    /// <summary>
    /// Zdjęcia, których dłuższy bok ma mniej pikseli, są przed rozpoznaniem dwukrotnie powiększane.
    /// </summary>
    public const int UpscaleBelow = 1600;

    public (List<TextLine> Lines, double MeanConfidence) Read(byte[] pdf, int pageIndex, double width, double height)
    {
        // PdfPig nie renderuje stron, więc obraz strony daje PDFtoImage.
        using var stream = new MemoryStream(pdf, writable: false);
        // pageIndex is zero-based. leaveOpen keeps the stream open here, and the using above
        // disposes it.
        using var bitmap = PDFtoImage.Conversion.ToImage(stream, pageIndex, leaveOpen: true, options: new RenderOptions(Dpi));
        return Recognize(bitmap, width, height);
    }

    /// <summary>Zdjęcie idzie przez ten sam potok co skan strony PDF.</summary>
    public (List<TextLine> Lines, double MeanConfidence) ReadImage(SKBitmap picture)
    {
        // For example, a 1200 x 900 photo becomes 2400 x 1800, while a 1600 x 1000 photo keeps its
        // size.
        var scale = Math.Max(picture.Width, picture.Height) < UpscaleBelow ? 2 : 1;
        using var enlarged = new SKBitmap(new SKImageInfo(picture.Width * scale, picture.Height * scale,
            SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(enlarged))
        {
            // The canvas is cleared to white first, so transparent parts of the photo end up white
            // instead of transparent.
            canvas.Clear(SKColors.White);
            using var image = SKImage.FromBitmap(picture);
            canvas.DrawImage(image, new SKRect(0, 0, enlarged.Width, enlarged.Height),
                new SKSamplingOptions(SKCubicResampler.Mitchell));
        }

        // Współrzędne podawane są w wymiarach oryginalnego zdjęcia.
        return Recognize(enlarged, picture.Width, picture.Height);
    }

    /// <summary>Część wspólna dla zdjęć i stron; pix tworzony jest w pamięci.</summary>
    private (List<TextLine> Lines, double MeanConfidence) Recognize(SKBitmap bitmap, double width, double height)
    {
        // Linie tabel zlewają się ze słowami, więc usuwa się je przed rozpoznaniem.
        if (bitmap.BytesPerPixel == 4)
        {
            // SKBitmap.Bytes returns a copy, so the edited pixels must be written back with
            // Marshal.Copy. Bitmaps that do not use 4 bytes per pixel skip table-line removal.
            var pixels = bitmap.Bytes;
            TableLines.Remove(pixels, bitmap.Width, bitmap.Height, bitmap.RowBytes);
            Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
        }

        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        using var pix = TesseractOCR.Pix.Image.LoadFromMemory(png.ToArray());
        using var page = _engine.Process(pix, PageSegMode.SingleBlock);

        // This maps pixels back to the caller's units. A 2480 px wide render of a 595 pt page
        // gives about 0.24, and a doubled photo gives 0.5.
        var scaleX = width / bitmap.Width;
        var scaleY = height / bitmap.Height;
        var words = new List<WordBox>();
        foreach (var block in page.Layout)
            foreach (var paragraph in block.Paragraphs)
                foreach (var line in paragraph.TextLines)
                    foreach (var word in line.Words)
                    {
                        if (string.IsNullOrWhiteSpace(word.Text) || word.BoundingBox is not { } box)
                            continue;

                        // Word confidence runs 0..100 and is mapped to 0..1, so 87.5 becomes
                        // 0.875.
                        words.Add(new WordBox(word.Text.Trim(), box.X1 * scaleX, box.Y1 * scaleY, box.X2 * scaleX,
                            box.Y2 * scaleY, Math.Clamp(word.Confidence / 100.0, 0, 1)));
                    }

        // The mean confidence is clamped to 0..1 and rounded to two places, so 0.8734 becomes
        // 0.87.
        return (LineBuilder.Build(words), Math.Round(Math.Clamp(page.MeanConfidence, 0f, 1f), 2));
    }

    public void Dispose() => _engine.Dispose();
}
