/*
 * Provides a source-generated regex for spotting money amounts in text.
 */
using System.Text.RegularExpressions;
using LorbeZo.Contracts;

namespace LorbeZo.Local.Core.Services;

public partial class MoneyFilter
{
    /// <summary>
    /// Matches digits grouped in threes by spaces, an optional decimal part, then a currency, or
    /// zł/PLN before a digit, e.g. "1 200,50 zł".
    /// </summary>
    [GeneratedRegex(@"\d{1,3}(?:[ \u00A0\u202F]\d{3})*(?:[.,]\d+)?\s?(?:zł|pln|złotych|eur|€)|(?:zł|pln)\s?\d", RegexOptions.IgnoreCase)]
    public static partial Regex MoneyRegex();
}
