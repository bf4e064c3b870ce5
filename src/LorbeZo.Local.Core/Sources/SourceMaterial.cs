/*
 * Describes uploaded source material as a record with an ordered version list, plus helpers for
 * ids, upload limits, conversion of a legacy reference document, and format detection. The
 * record's Current and Format properties both read the last version, and Format passes the
 * material's kind and that version's file name to FormatOf.
 */
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Core.Sources;

public sealed record SourceMaterial
{
    public required string Id { get; init; }
    public SourceKind Kind { get; init; } = SourceKind.File;
    public required string Name { get; init; }
    public DateTime AddedAt { get; init; }
    public bool Excluded { get; init; }
    public IReadOnlyList<ReferenceIntent> Intents { get; init; } = [];
    public required IReadOnlyList<SourceVersion> Versions { get; init; }

    /// <summary>
    /// Takes the last entry, so Versions must be non-empty and kept oldest to newest; an empty list
    /// throws.
    /// </summary>
    public SourceVersion Current => Versions[^1];
    /// <summary>
    /// Returns null when no version has this number; if numbers repeat, the first match wins.
    /// </summary>
    public SourceVersion? Version(int number) => Versions.FirstOrDefault(v => v.Number == number);
    public SourceFormat Format => SourceMaterials.FormatOf(Kind, Current.File);
}

public static class SourceMaterials
{
    public const string IdPrefix = "src";
    /// <summary>
    /// 25 × 1024 × 1024 = 26,214,400 bytes; the L suffix keeps the arithmetic in long.
    /// </summary>
    public const long MaxFileBytes = 25L * 1024 * 1024;
    public const int MaxFilesPerUpload = 10;
    public const int MaxPerOffer = 40;

    public static readonly IReadOnlyList<string> FileExtensions = [".pdf", ".png", ".jpg", ".jpeg", ".docx", ".txt", ".md"];

    public static string NewId() => Ids.New(IdPrefix);

    /// <summary>Istniejąca dokumentacja wchodzi jako materiał źródłowy jedno-plikowy — bez przenoszenia plików.</summary>
    public static SourceMaterial FromLegacy(ReferenceDocument reference, DateTime addedAt) => new()
    {
        Id = "src_legacy" + reference.Sha256[..Math.Min(16, reference.Sha256.Length)].ToLowerInvariant(),
        Kind = SourceKind.File,
        Name = reference.FileName,
        AddedAt = addedAt,
        Intents = reference.Intents,
        Versions = [new SourceVersion
        {
            // The legacy document becomes the only version, numbered 1, with the reference's hash
            // and size.
            Number = 1,
            File = reference.FileName,
            Sha256 = reference.Sha256,
            SizeBytes = reference.SizeBytes,
            AddedAt = addedAt,
        }],
    };

    /// <summary>
    /// Web kind wins regardless of file name; otherwise the extension is compared lower-cased, so
    /// "A.PDF" gives Pdf, and ".txt", unlisted extensions or no extension fall to Text.
    /// </summary>
    public static SourceFormat FormatOf(SourceKind kind, string file) => kind == SourceKind.Web ? SourceFormat.WebPage
        : Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".pdf" => SourceFormat.Pdf,
            ".png" or ".jpg" or ".jpeg" => SourceFormat.Image,
            ".docx" => SourceFormat.Docx,
            ".md" => SourceFormat.Markdown,
            _ => SourceFormat.Text,
        };

    /// <summary>Względna ścieżka materiału wewnątrz sesji — bez rooted/drive/„..", max 260.</summary>
    public static bool IsSafeRelativePath(string path) => path.Length is > 0 and <= 260
        && !Path.IsPathRooted(path) && !path.Contains(':', StringComparison.Ordinal)
        && path.Replace('\\', '/').Split('/').All(part => part.Length > 0 && part != "." && part != "..");
}
