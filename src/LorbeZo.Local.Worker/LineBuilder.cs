using System.Text;
using LorbeZo.Local.Core.Documents;

namespace LorbeZo.Local.Worker;

/// <summary>
/// Układa słowa z odstępami w wiersze, każdy wiersz postaci "tekst | kwoty". Współrzędne są w
/// punktach, z górnym lewym narożnikiem — tak jak używa tego reszta programu.
/// </summary>
internal static class LineBuilder
{
    /// <param name="words">Słowa ze współrzędnymi w punktach, z górnym lewym narożnikiem.</param>
    public static List<TextLine> Build(IEnumerable<WordBox> words)
    {
        var lines = new List<List<WordBox>>();
        foreach (var word in words.OrderBy(w => Math.Round(w.Bottom, 1)).ThenBy(w => w.Left))
        {
            // A word joins the latest line whose first word's bottom lies within half this word's
            // height. With height 10, bottoms 100 and 104.9 share a line, and 105 starts a new
            // one.
            var line = lines.LastOrDefault(l => Math.Abs(l[0].Bottom - word.Bottom) < word.Height * 0.5);
            if (line is null)
                lines.Add([word]);
            else
                line.Add(word);
        }

        return lines
            .Select(line =>
            {
                var ordered = line.OrderBy(w => w.Left).ToList();
                // Math.Max keeps a word with empty text from dividing by zero.
                var charWidth = ordered.Average(w => (w.Right - w.Left) / Math.Max(1, w.Text.Length));
                var text = new StringBuilder(ordered[0].Text);

                for (var i = 1; i < ordered.Count; i++)
                {
                    // Tak wykrywa się tabelarycznie ułożone kwoty.
                    var gap = ordered[i].Left - ordered[i - 1].Right;
                    // At an average of 5 pt per character, only gaps over 15 pt become a column
                    // separator.
                    text.Append(gap > charWidth * 3 ? " | " : " ").Append(ordered[i].Text);
                }

                var left = ordered.Min(w => w.Left);
                var top = ordered.Min(w => w.Top);
                var right = ordered.Max(w => w.Right);
                var bottom = ordered.Max(w => w.Bottom);
                // One word without a confidence leaves the whole line without one.
                double? confidence = ordered.All(w => w.Confidence is not null)
                    ? Math.Round(ordered.Average(w => (double)w.Confidence!), 2)
                    : null;
                return new TextLine(text.ToString(), new TextBox(Math.Round(left, 1), Math.Round(top, 1),
                    Math.Round(right - left, 1), Math.Round(bottom - top, 1)), confidence);
            })
            .ToList();
    }
}
