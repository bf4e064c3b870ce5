// Stand-in for TesseractOCR.Page and TesseractOCR.Rect of the TesseractOCR package: the result of one
// recognition, read from the `tesseract` command's tsv output.
using TesseractOCR.Layout;

namespace TesseractOCR;

public sealed class Page(IReadOnlyList<Block> layout, float meanConfidence) : IDisposable
{
    public IReadOnlyList<Block> Layout { get; private set; } = layout;

    /// <summary>Mean word confidence, 0..1.</summary>
    public float MeanConfidence { get; } = meanConfidence;

    public void Dispose() => Layout = [];
}

/// <summary>Pixel box: left, top, right, bottom.</summary>
public readonly record struct Rect(int X1, int Y1, int X2, int Y2);
