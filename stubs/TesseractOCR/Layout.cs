// Stand-in for the layout classes of the TesseractOCR package (TesseractOCR.Layout): blocks, paragraphs,
// lines and words of a recognised page.
namespace TesseractOCR.Layout;

public sealed record Block(IReadOnlyList<Paragraph> Paragraphs);

public sealed record Paragraph(IReadOnlyList<TextLine> TextLines);

public sealed record TextLine(IReadOnlyList<Word> Words);

/// <summary>A word; Confidence is 0..100.</summary>
public sealed record Word(string Text, float Confidence, Rect? BoundingBox);
