using System.Text.RegularExpressions;

namespace LorbeZo.Local.Core.Ai;

public enum RequestPartKind { Scope, Deadline, Payment }

/// <summary>One labelled part of the user's request, with the exact words that name it.</summary>
public sealed record RequestPart(int Request, RequestPartKind Kind, string Name, string Quote);

/// <summary>
/// Whether one requirement named in the request is covered by the filled fragment, with the words
/// from the offer that cover it.
/// </summary>
public sealed record RequirementCheck(string Requirement, string OfferExcerpt);

/// <summary>
/// One segment of a word diff between the text before and after a model's edit, for the
/// "what did the model change" view: the user sees what was added, removed or left as it was.
/// </summary>
public enum DiffOp { Same, Deleted, Inserted }

public sealed record DiffSegment(DiffOp Op, string Text);

public static partial class WordDiff
{
    // The table is quadratic; past this length a diff costs more than it shows, so it is cut off.
    public const int MaxWords = 1500;

    /// <summary>
    /// The longest common sequence of words (with the gaps between them kept), cut into
    /// same/deleted/inserted runs in reading order — the edit a grader would make by hand. Words are
    /// whitespace-separated runs, so punctuation travels with the word it follows and a one-word edit
    /// shows as one deletion and one insertion rather than as the whole paragraph.
    /// </summary>
    public static IReadOnlyList<DiffSegment> Compute(string before, string after)
    {
        var left = Tokens().Matches(before).Select(m => m.Value).ToArray();
        var right = Tokens().Matches(after).Select(m => m.Value).ToArray();
        // Past the cap no table is built, and each whole text shows as one deletion then one
        // insertion. At 1500 words each the table would already hold about 2.25 million cells.
        if (left.Length > MaxWords || right.Length > MaxWords)
            return [new DiffSegment(DiffOp.Deleted, before), new DiffSegment(DiffOp.Inserted, after)];

        // table[i, j] is the length of the longest common word sequence of left[i..] and
        // right[j..]. The extra zero row and column stand for the empty ends, so i + 1 and j + 1
        // stay in range.
        var table = new int[left.Length + 1, right.Length + 1];
        for (var i = left.Length - 1; i >= 0; i--)
            for (var j = right.Length - 1; j >= 0; j--)
                table[i, j] = Same(left[i], right[j])
                    ? table[i + 1, j + 1] + 1
                    : Math.Max(table[i + 1, j], table[i, j + 1]);

        var segments = new List<DiffSegment>();
        var a = 0;
        var b = 0;
        void Push(DiffOp op, string text) => Merge(segments, op, text);
        while (a < left.Length && b < right.Length)
        {
            // On a tie the deletion goes first, so a replaced word reads as removed, then added:
            // "a b" against "a c" gives Same "a ", Deleted "b", Inserted "c".
            if (Same(left[a], right[b]))
            {
                // The after text's token is kept, so unchanged words show with the new spacing and
                // line breaks.
                Push(DiffOp.Same, right[b]);
                a++;
                b++;
            }
            else if (table[a + 1, b] >= table[a, b + 1])
                Push(DiffOp.Deleted, left[a++]);
            else
                Push(DiffOp.Inserted, right[b++]);
        }
        while (a < left.Length) Push(DiffOp.Deleted, left[a++]);
        while (b < right.Length) Push(DiffOp.Inserted, right[b++]);
        return segments;
    }

    // A word together with the spaces that follow it, or the spaces on their own.
    [GeneratedRegex(@"\S+\s*|\s+")]
    private static partial Regex Tokens();

    // Line breaks are layout, not content: a model may break lines without changing a word, and that
    // must read as nothing changed, not as every line replaced by itself.
    private static bool Same(string left, string right) =>
        string.Equals(left.TrimEnd(), right.TrimEnd(), StringComparison.Ordinal);

    private static void Merge(List<DiffSegment> segments, DiffOp op, string text)
    {
        if (segments.Count > 0 && segments[^1].Op == op)
            segments[^1] = segments[^1] with { Text = segments[^1].Text + text };
        else
            segments.Add(new DiffSegment(op, text));
    }
}
