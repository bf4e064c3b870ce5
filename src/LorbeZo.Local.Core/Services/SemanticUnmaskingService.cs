/*
 * Defines source-generated regexes for cleaning text: emoji-like characters, section headings, and
 * runs of blank lines.
 */
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using LorbeZo.Contracts;
using System.Text.Json.Nodes;
using System.Text.Json;

namespace LorbeZo.Local.Core.Services;

public partial class SemanticUnmaskingService
{
    /// <summary>
    /// \p{Cs} matches each surrogate half, catching characters above the BMP; the range adds
    /// miscellaneous symbols and dingbats.
    /// </summary>
    [GeneratedRegex(@"\p{Cs}|[\u2600-\u27BF]|\uFE0F")]
    private static partial Regex EmojiRegex();

    /// <summary>
    /// A heading word is matched at text start or after a newline, with its leading whitespace,
    /// when followed by '(' or ':'.
    /// </summary>
    [GeneratedRegex(@"(^|\n)\s*(POLECENIE|ZAZNACZONY FRAGMENT|KONTEKST|DANE|KOŃCÓWKA)\s*(\(|:)", RegexOptions.IgnoreCase)]
    private static partial Regex SectionMarkerRegex();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex ExcessiveNewlinesRegex();
}
