namespace LorbeZo.Local.Core.Brand;

/// <summary>
/// Biblioteka firmowa (ADR-027). Asset = bytes SHA-256-deduplikowane,
/// z rolą mówiącą, do czego służy. Asset się nie usuwa, tylko archiwizuje:
/// plik zostaje, więc to, co wyeksportowano wcześniej, nadal się renderuje.
/// </summary>
public sealed record BrandAsset
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// None until a role is given. An image without a role is still in the library, but no role
    /// picks it.
    /// </summary>
    public BrandAssetRole Role { get; init; } = BrandAssetRole.None;
    public string? Hint { get; init; }
    public required string FileName { get; init; }
    public required string ContentType { get; init; }
    public long SizeBytes { get; init; }
    /// <summary>
    /// Deduplication keys on this: equal bytes give an equal hash whatever the file name or name
    /// given.
    /// </summary>
    public required string Sha256 { get; init; }
    public DateTime CreatedAt { get; init; }
    /// <summary>Archived = fizycznie nietykalny, ale nie wypełnia dropdownów roli (admin — pod spodem "Pokaż zarchiwizowane").</summary>
    public bool Archived { get; init; }
    /// <summary>Sanityzacja SVG przy imporcie (ADR-N026): null = brak uwag,
    /// w przeciwnym razie krótki komunikat, co usunięto z pliku
    /// (grafika i tak została dodana, już oczyszczona).</summary>
    public string? SanitizeNote { get; init; }
}

/// <summary>Bytes + wykryty content-type — pipeline nie przyjmuje z zewnątrz stringa (ADR-027 magic-byte).</summary>
public sealed record AssetContent(byte[] Bytes, string ContentType);

/// <summary>Obraz do dodania: bajty pliku, nazwa, pod którą go podano, nazwa w bibliotece, rola i podpowiedź.</summary>
public sealed record NewAsset(string FileName, byte[] Bytes, string Name, BrandAssetRole Role, string? Hint);
