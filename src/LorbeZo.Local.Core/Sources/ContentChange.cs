namespace LorbeZo.Local.Core.Sources;

/// <summary>
/// Applies a text change onto a sources markdown document. A replace edits the line that already
/// carries the old text (its leading marker prefix preserved), else the text is appended after the
/// last content line. Pure string logic.
/// </summary>
public static class ContentChange
{
    public static string Apply(string markdown, string? replaceLine, string text)
    {
        var stripped = markdown.ReplaceLineEndings("\n").TrimEnd('\n');
        if (replaceLine is not null)
        {
            var lines = stripped.Split('\n').ToList();
            // Only the first exact whole-line match is replaced.
            var index = lines.FindIndex(l => l == replaceLine);
            if (index >= 0)
            {
                // Keeps leading spaces and list markers, so replacing "  - old" yields "  - "
                // followed by the new text.
                var prefix = new string(replaceLine.TakeWhile(c => c is ' ' or '*' or '-').ToArray());
                lines[index] = prefix + text;
                return string.Join('\n', lines) + "\n";
            }
        }
        var last = stripped.Split('\n').LastOrDefault(l => l.Trim().Length > 0) ?? "";
        // A list item following a list item gets one newline, keeping the list contiguous;
        // otherwise a blank line separates them.
        var sep = text.StartsWith("- ", StringComparison.Ordinal) && last.TrimStart().StartsWith("- ", StringComparison.Ordinal)
            ? "\n" : "\n\n";
        return stripped.Length == 0 ? text + "\n" : stripped + sep + text + "\n";
    }
}
