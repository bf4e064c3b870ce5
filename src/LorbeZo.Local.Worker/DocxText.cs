/*
 * Opens the DOCX as a zip archive, parses its main document part and walks the body, turning each
 * non-empty paragraph into one line and each table row into one line of cell texts. Read recurses
 * into any element that is neither a paragraph nor a table, so paragraphs inside other containers
 * are still collected in document order. All lines go onto page 1 with zero width and height, and
 * no warnings are returned.
 */
using System.IO.Compression;
using System.Xml.Linq;
using LorbeZo.Local.Core.Documents;

namespace LorbeZo.Local.Worker;

/// <summary>
/// Odczytuje tekst dokumentu Word (DOCX) z word/document.xml: akapit to wiersz (punkty listy z "- "),
/// wiersz tabeli to "komórka | komórka". DOCX nie ma stron, więc całość jest jedną stroną bez położeń.
/// </summary>
internal static class DocxText
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public static DocumentText Extract(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var entry = zip.GetEntry("word/document.xml")
            ?? throw new InvalidDataException("Plik nie jest dokumentem Word (DOCX).");
        XDocument document;
        using (var stream = entry.Open())
            document = XDocument.Load(stream);

        var lines = new List<TextLine>();
        // A missing root or body gives an empty page, as Read treats null as having no children.
        Read(document.Root?.Element(W + "body"), lines);
        return new DocumentText([new TextPage(1, 0, 0, lines)], []);
    }

    private static void Read(XElement? element, List<TextLine> lines)
    {
        foreach (var child in element?.Elements() ?? [])
        {
            if (child.Name == W + "p")
            {
                var text = Text(child);
                // Empty paragraphs are dropped; a numPr in the paragraph properties marks a list
                // item.
                if (text.Length > 0)
                    lines.Add(new TextLine(child.Element(W + "pPr")?.Element(W + "numPr") is null ? text : $"- {text}", null));
            }
            else if (child.Name == W + "tbl")
            {
                foreach (var row in child.Elements(W + "tr"))
                {
                    // Descendants also reaches paragraphs of tables nested in a cell, so their
                    // text joins that cell's text.
                    var cells = row.Elements(W + "tc").Select(c => string.Join(" ", c.Descendants(W + "p").Select(Text).Where(t => t.Length > 0)));
                    var text = string.Join(" | ", cells);
                    // A row of blank cells, e.g. three giving " |  | ", leaves nothing after
                    // removing bars and trimming, so it is skipped.
                    if (text.Replace("|", "").Trim().Length > 0)
                        lines.Add(new TextLine(text, null));
                }
            }
            else
                Read(child, lines);
        }
    }

    /// <summary>Tekst akapitu: przebiegi tekstu, tabulatory i złamania wiersza jako spacje.</summary>
    private static string Text(XElement paragraph) =>
        string.Concat(paragraph.Descendants().Select(e =>
            e.Name == W + "t" ? e.Value : e.Name == W + "tab" || e.Name == W + "br" ? " " : "")).Trim();
}
