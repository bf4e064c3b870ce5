namespace LorbeZo.Local.Core.Offers;

/// <summary>
/// Reading and writing the leading heading of an <see cref="OfferBlock"/>'s markdown.
/// </summary>
/// <remarks>
/// A block carries no title of its own: the title lives in the text and is read out of it
/// again.
/// </remarks>
public static class OfferBlockText
{
    /// <summary>
    /// The text of the block's first non-blank line when that line is a heading.
    /// </summary>
    /// <param name="markdown">The block's markdown source.</param>
    /// <returns>
    /// The text behind the hashes, or <see langword="null"/> when the block opens with
    /// something other than a heading.
    /// </returns>
    public static string? Title(string markdown)
    {
        // Whitespace-only lines are skipped, so empty or all-blank markdown gives null.
        var first = markdown
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n')
            .FirstOrDefault(line => line.Trim().Length > 0)
            ?.Trim();

        // A line of hashes alone gives an empty string, not null, and "#Title" without a space
        // still counts as a heading.
        return first is not null && first.StartsWith('#')
            ? first.TrimStart('#').Trim()
            : null;
    }

    /// <summary>
    /// <paramref name="markdown"/> with its leading heading replaced by <paramref name="title"/>
    /// — or, when the block does not open with a heading, with a heading of
    /// <paramref name="level"/> put in front of the text.
    /// </summary>
    /// <param name="markdown">The block's markdown source.</param>
    /// <param name="title">The text for the heading.</param>
    /// <param name="level">The heading level, clamped to 1 through 6.</param>
    /// <returns>
    /// The markdown with the heading, separated from following text by a blank line.
    /// </returns>
    public static string WithTitle(string markdown, string title, int level = 2)
    {
        var lines = markdown
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n')
            .ToList();
        var heading = new string('#', Math.Clamp(level, 1, 6)) + " " + title.Trim();

        var first = lines.FindIndex(line => line.Trim().Length > 0);
        // Only that line is swapped and its indentation dropped; all other lines stay, though CRLF
        // endings come back as LF.
        if (first >= 0 && lines[first].TrimStart().StartsWith('#'))
        {
            lines[first] = heading;
            return string.Join('\n', lines);
        }

        // For example, "\nText\n" titled "Price" at level 2 gives "## Price\n\nText"; empty
        // markdown gives the heading alone.
        var body = string.Join('\n', lines).Trim('\n');
        return body.Length == 0 ? heading : heading + "\n\n" + body;
    }
}
