using LorbeZo.Local.Core.Documents;

namespace LorbeZo.Local.Core.Sources;

/// <summary>A captured web page as a reading: one page, one line per block of the page's text.</summary>
public static class WebText
{
    /// <summary>
    /// Every block becomes one line of page 1, in block order.
    /// </summary>
    public static DocumentText ToDocument(WebCapture capture) =>
        new([new TextPage(1, 0, 0, capture.Blocks.Select(b => new TextLine(b.Text, null)).ToList())], []);
}
