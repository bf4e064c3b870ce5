/*
 * Provides a regex that matches separators between tokens.
 */
using System.Text.RegularExpressions;

namespace LorbeZo.Local.Core.Services;

public partial class TextTokenizer
{
    /// <summary>
    /// A dot splits unless it sits between digits, so "3.14" stays whole.
    /// </summary>
    [GeneratedRegex(@"[^\p{L}\p{N}.]+|(?<!\d)\.|\.(?!\d)")]
    private static partial Regex TokenRegex();
}
