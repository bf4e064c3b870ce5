/*
 * Holds a source-generated regex matching bracketed template placeholders such as [imię] or [adres
 * firmy].
 */
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using LorbeZo.Contracts;
using System.Text.Json.Nodes;
using System.Text.Json;

namespace LorbeZo.Local.Core.Services;

public partial class SemanticMaskingService
{
    /// <summary>
    /// Text after the keyword is capped at 50 non-']' characters, so a '[' with no nearby ']' does
    /// not match.
    /// </summary>
    [GeneratedRegex(@"\[(twoje|imię|imie|nazwa|dane|podpis|numer|adres|telefon|e-mail|email)[^\]]{0,50}\]", RegexOptions.IgnoreCase)]
    private static partial Regex PurifyPlaceholdersRegex();
}
