/*
 * Builds CSS @font-face rules that embed woff2 font files, read from the assembly's manifest
 * resources, as base64 data URIs. Each DocumentFonts choice also maps to matching CSS font-family
 * stacks. Css produces one rule per family, weight and script subset, and caches the finished
 * string per choice, so resources are normally read once per process. The family names in Families
 * must match the names declared in Css, or the stacks fall back to system fonts.
 */
using System.Collections.Concurrent;
using System.Text;
using LorbeZo.Local.Core.Brand;

namespace LorbeZo.Local.Infrastructure.Rendering;

public static class DocumentFontFaces
{
    private static readonly ConcurrentDictionary<DocumentFonts, string> Cache = new();

    /// <summary>
    /// Each face is split into two subsets by unicode-range, so the browser uses a subset only for
    /// characters inside its range.
    /// </summary>
    private const string Latin = "U+0000-00FF,U+0131,U+0152-0153,U+02BB-02BC,U+02C6,U+02DA,U+02DC,"
        + "U+0304,U+0308,U+0329,U+2000-206F,U+20AC,U+2122,U+2191,U+2193,U+2212,U+2215,U+FEFF,U+FFFD";

    private const string LatinExt = "U+0100-02BA,U+02BD-02C5,U+02C7-02CC,U+02CE-02D7,U+02DD-02FF,"
        + "U+0304,U+0308,U+0329,U+1D00-1DBF,U+1E00-1E9F,U+1EF2-1EFF,U+2020,U+20A0-20AB,U+20AD-20C0,"
        + "U+2113,U+2C60-2C7F,U+A720-A7FF";

    /// <summary>
    /// The shared sans and mono faces are spread into two of the three font sets in Css.
    /// </summary>
    private static readonly (string Family, string File, int Weight)[] PlexText =
    [
        ("IBM Plex Sans", "ibm-plex-sans", 400),
        ("IBM Plex Sans", "ibm-plex-sans", 600),
        ("IBM Plex Sans", "ibm-plex-sans", 700),
        ("IBM Plex Mono", "ibm-plex-mono", 600),
    ];

    /// <summary>
    /// The discard arm covers every value other than the two named ones, including any undefined
    /// enum value.
    /// </summary>
    public static (string Serif, string Sans) Families(DocumentFonts fonts) => fonts switch
    {
        DocumentFonts.Editorial => ("'Source Serif 4', Georgia, serif", "'IBM Plex Sans', 'Segoe UI', sans-serif"),
        DocumentFonts.WarsawJournal => ("'Lato', 'Segoe UI', sans-serif", "'Lato', 'Segoe UI', sans-serif"),
        _ => ("'IBM Plex Serif', Georgia, serif", "'IBM Plex Sans', 'Segoe UI', sans-serif"),
    };

    /// <summary>
    /// Example: WarsawJournal has 3 files × 2 subsets = 6 rules, and Editorial has 1 + 4 files = 10
    /// rules. If a resource is missing, Read throws out of the factory and nothing is cached for
    /// that choice.
    /// </summary>
    public static string Css(DocumentFonts fonts) => Cache.GetOrAdd(fonts, f =>
    {
        (string Family, string File, int Weight)[] files = f switch
        {
            DocumentFonts.Editorial =>
            [
                ("Source Serif 4", "source-serif-4", 600),
                .. PlexText,
            ],
            DocumentFonts.WarsawJournal =>
            [
                ("Lato", "lato", 400),
                ("Lato", "lato", 700),
                ("IBM Plex Mono", "ibm-plex-mono", 600),
            ],
            _ =>
            [
                ("IBM Plex Serif", "ibm-plex-serif", 600),
                .. PlexText,
            ],
        };

        var css = new StringBuilder();
        // For example, ("Lato", "lato", 700) with the latin subset reads
        // "lato-latin-700-normal.woff2".
        foreach (var (family, stem, weight) in files)
            foreach (var (suffix, range) in new[] { ("latin", Latin), ("latin-ext", LatinExt) })
                css.Append("@font-face{font-family:'")
                   .Append(family)
                   .Append("';font-style:normal;font-weight:")
                   .Append(weight)
                   .Append(";src:url(data:font/woff2;base64,")
                   .Append(Convert.ToBase64String(Read($"{stem}-{suffix}-{weight}-normal.woff2")))
                   .Append(") format('woff2');unicode-range:")
                   .Append(range)
                   .Append(";}");
        return css.ToString();
    });

    private static byte[] Read(string fileName)
    {
        // The resource name is this fixed prefix plus the file name, so embedded files must be
        // named to match.
        var name = "LorbeZo." + "Fonts." + fileName;
        using var stream = typeof(DocumentFontFaces).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Missing embedded font {fileName}.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
