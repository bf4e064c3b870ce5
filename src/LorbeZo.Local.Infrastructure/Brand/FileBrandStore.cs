/*
 * Stores brand settings and brand graphics as JSON and image files under the brand root, and
 * serves them back. Settings are saved with an optimistic version check: each save writes a
 * numbered archive copy first, then the current file. An uploaded graphic is first identified by
 * its leading bytes or, for SVG, sanitized. It is then hashed, stored once under a hash-derived
 * name and recorded in an asset index. Every write goes through one per-instance semaphore, so the
 * read-check-write steps of saves and index changes don't interleave within this instance. The
 * trailing record turns SVG sanitizer counters into a Polish summary sentence with correct plural
 * forms.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Brand;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Infrastructure.Storage;

namespace LorbeZo.Local.Infrastructure.Brand;

/// <summary>
/// Ustawienia marki jako pliki na dysku: <c>marka.json</c>, jego historyczne wersje
/// w katalogu <c>wersje</c>, oraz grafiki w katalogu <c>zasoby</c> z indeksem <c>zasoby.json</c>.
/// Kazda grafika jest kontrolowana: PNG i JPG przechodza sprawdzenie sygnatury pliku,
/// a SVG jest oczyszczane przy zapisie (patrz <see cref="SvgSanitizer"/>).
/// Zapis zaklada blokade wspolbiezna z tokenem wersji.
/// </summary>
public sealed partial class FileBrandStore(DataPaths paths, TimeProvider clock) : IBrandStore
{
    /// <summary>
    /// Shared by every read and write here. Properties become snake_case, enums are written as
    /// snake_case strings, and null properties are left out, so values that Clean turned to null
    /// vanish from the stored JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };

    /// <summary>
    /// A single permit, so only one save or asset-index change through this instance runs at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes; the error message divides back by 1024 twice and shows "5
    /// MB".
    /// </summary>
    public const long MaxAssetBytes = 5 * 1024 * 1024;

    private string CurrentFile => Path.Combine(paths.BrandRoot, "marka.json");
    private string VersionsFolder => Path.Combine(paths.BrandRoot, "wersje");
    private string AssetsFolder => Path.Combine(paths.BrandRoot, "zasoby");
    private string AssetsIndex => Path.Combine(AssetsFolder, "zasoby.json");

    /// <summary>
    /// A missing marka.json yields default settings, whose Version is what the first SaveAsync must
    /// pass as expectedVersion.
    /// </summary>
    public async Task<BrandSettings> GetCurrentAsync(CancellationToken cancellationToken) =>
        await ReadAsync<BrandSettings>(CurrentFile, cancellationToken) ?? new BrandSettings();

    /// <summary>
    /// Zero or a negative number means the state before any save, so defaults are returned. A
    /// positive number with no archive file returns null.
    /// </summary>
    public async Task<BrandSettings?> GetVersionAsync(int version, CancellationToken cancellationToken) =>
        version is <= 0 ? new BrandSettings()
                        : await ReadAsync<BrandSettings>(VersionFile(version), cancellationToken);

    public async Task<BrandSettings> SaveAsync(
        BrandSettings settings, int expectedVersion, CancellationToken cancellationToken)
    {
        // The version check and both writes must happen under the lock; otherwise two callers
        // holding the same version could both pass the check.
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var current = await GetCurrentAsync(cancellationToken);
            // Example: the stored version is 3 and the caller read 3, so the save goes ahead as
            // version 4. A caller still holding 2 gets a conflict and must reload.
            if (current.Version != expectedVersion)
                throw new ConcurrencyConflictException(
                    $"Ustawienia marki zmieniono w innym miejscu (wersja {current.Version}). Wczytaj je ponownie.");

            var assets = await LoadAssetsAsync(cancellationToken);
            // Referenced logo and photo ids are checked against the asset index as it is loaded
            // here, inside the lock.
            Validate(settings, assets);

            var next = Normalize(settings) with
            {
                Version = current.Version + 1,
                SavedAt = clock.GetUtcNow().UtcDateTime
            };

            var json = JsonSerializer.Serialize(next, Json);
            // Najpierw archiwum wersji, dopiero potem plik biezacy.
            await AtomicFile.WriteAllTextAsync(VersionFile(next.Version), json, cancellationToken);
            // Written after the archive, so if this write fails the current file still holds the
            // old version and the archive already holds the new one.
            await AtomicFile.WriteAllTextAsync(CurrentFile, json, cancellationToken);
            return next;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<IReadOnlyList<BrandAsset>> ListAssetsAsync(CancellationToken cancellationToken) =>
        await LoadAssetsAsync(cancellationToken);

    public async Task<BrandAsset> AddAssetAsync(NewAsset asset, CancellationToken cancellationToken)
    {
        // All failed checks are collected and thrown together before any work or locking, so an
        // empty, oversized or unnamed upload never reaches Prepare.
        new ValidationErrors()
            .AddIf(asset.Bytes.Length == 0, "file", "Plik jest pusty.")
            .AddIf(asset.Bytes.Length > MaxAssetBytes, "file",
                   $"Plik jest za duży (limit {MaxAssetBytes / 1024 / 1024} MB).")
            .AddIf(string.IsNullOrWhiteSpace(asset.Name), "name", "Podaj nazwę grafiki.")
            .ThrowIfAny();

        // Sanityzacja SVG idzie PRZED haszowaniem: hash identyfikuje plik, ktory realnie
        // trafia na dysk, a nie surowe dane od uzytkownika.
        var (sanitized, contentType, extension, sanitizeNote) = Prepare(asset.Bytes);
        // The hash is lowercase hex of SHA-256, 64 characters. Only the first 20 characters plus
        // the extension form the file name, e.g. "3fa1…(20 chars).png".
        var sha = Convert.ToHexStringLower(SHA256.HashData(sanitized));
        var fileName = sha[..20] + extension;

        // Hashing and sanitizing run outside the lock; only the file and index updates are
        // serialized.
        await _lock.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(AssetsFolder);
            var path = Path.Combine(AssetsFolder, fileName);
            // Te sama grafike (po sha256) trzymamy w jednym pliku; zapis przez plik tymczasowy
            // + przeniesienie, zeby przerwana operacja nie zostawila polowy pliku.
            if (!File.Exists(path))
            {
                // The temp name carries AtomicFile's marker and a fresh GUID, so concurrent
                // writers never share a temp file.
                var temp = path + AtomicFile.TempMarker + Guid.NewGuid().ToString("N");
                await File.WriteAllBytesAsync(temp, sanitized, cancellationToken);
                File.Move(temp, path);
            }

            var assets = (await LoadAssetsAsync(cancellationToken)).ToList();
            // Each upload gets a new index entry with its own Id, even when identical content
            // already exists on disk. Several entries can then point to one FileName.
            var created = new BrandAsset
            {
                Id = Ids.Asset(),
                Name = asset.Name.Trim(),
                Role = asset.Role,
                Hint = Clean(asset.Hint),
                FileName = fileName,
                ContentType = contentType,
                SizeBytes = sanitized.LongLength,
                Sha256 = sha,
                CreatedAt = clock.GetUtcNow().UtcDateTime,
                SanitizeNote = sanitizeNote
            };
            assets.Add(created);
            await SaveAssetsAsync(assets, cancellationToken);
            return created;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The name is validated before the lock is taken. The edit is applied as a record copy inside
    /// ChangeAssetAsync, and an empty hint becomes null.
    /// </summary>
    public Task<BrandAsset> UpdateAssetAsync(
        string assetId, string name, BrandAssetRole role, string? hint, CancellationToken cancellationToken)
    {
        new ValidationErrors()
            .AddIf(string.IsNullOrWhiteSpace(name), "name", "Podaj nazwę grafiki.")
            .ThrowIfAny();
        return ChangeAssetAsync(assetId, a => a with
        {
            Name = name.Trim(),
            Role = role,
            Hint = Clean(hint)
        }, cancellationToken);
    }

    /// <summary>
    /// Archiving only flips a flag in the index; the file stays on disk and the asset can still be
    /// read.
    /// </summary>
    public Task<BrandAsset> SetAssetArchivedAsync(
        string assetId, bool archived, CancellationToken cancellationToken) =>
        ChangeAssetAsync(assetId, a => a with { Archived = archived }, cancellationToken);

    /// <summary>
    /// Reads without the lock. It returns null both for an unknown id and for an index entry whose
    /// file is missing.
    /// </summary>
    public async Task<AssetContent?> ReadAssetAsync(string assetId, CancellationToken cancellationToken)
    {
        var assets = await LoadAssetsAsync(cancellationToken);
        var asset = assets.FirstOrDefault(a => a.Id == assetId);
        if (asset is null) return null;
        var path = Path.Combine(AssetsFolder, asset.FileName);
        return File.Exists(path)
            ? new AssetContent(await File.ReadAllBytesAsync(path, cancellationToken),
                               asset.ContentType)
            : null;
    }

    private async Task<BrandAsset> ChangeAssetAsync(
        string assetId, Func<BrandAsset, BrandAsset> change, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var assets = (await LoadAssetsAsync(cancellationToken)).ToList();
            var index = assets.FindIndex(a => a.Id == assetId);
            if (index < 0) throw new EntityNotFoundException("Nie znaleziono grafiki.");
            // The change function receives the stored record and its result replaces it in place,
            // keeping the list order. The whole index is then rewritten.
            assets[index] = change(assets[index]);
            await SaveAssetsAsync(assets, cancellationToken);
            return assets[index];
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Sprawdza sygnature pliku zamiast ufac nagłówkowi przeglądarki: to odróżnia grafikę
    /// od cudzego pliku przemianowanego na .png. SVG przechodzi przez oczyszczanie.
    /// </summary>
    private static (byte[] Bytes, string ContentType, string Extension, string? Note) Prepare(byte[] bytes)
    {
        // The leading-byte checks come first, so binary images are never decoded as text. Image
        // bytes are stored unchanged.
        if (bytes.AsSpan().StartsWith<byte>([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]))
            return (bytes, "image/png", ".png", null);
        if (bytes.AsSpan().StartsWith<byte>([0xFF, 0xD8, 0xFF]))
            return (bytes, "image/jpeg", ".jpg", null);

        // A leading BOM and whitespace are trimmed so the text must open with '<'. The "<svg" tag
        // may appear anywhere after it, e.g. after an XML declaration.
        var text = System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (text.StartsWith('<') && text.Contains("<svg", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var cleaned = SvgSanitizer.Sanitize(text);
                return (System.Text.Encoding.UTF8.GetBytes(cleaned.Svg),
                        "image/svg+xml", ".svg",
                        cleaned.Note is null ? null : "Oczyszczono SVG: " + cleaned.Note);
            }
            catch (InvalidDataException ex)
            {
                // Pliku nie dalo sie oczyscic - odrzucamy go z komunikatem dla uzytkownika.
                throw new DomainValidationException(new Dictionary<string, string[]>
                {
                    ["file"] = [ex.Message]
                });
            }
        }

        // Anything that matches neither image signature nor the SVG test is rejected as a "file"
        // validation error.
        throw new DomainValidationException(new Dictionary<string, string[]>
        {
            ["file"] = ["Obsługujemy grafiki PNG, JPG i SVG."]
        });
    }

    private static void Validate(BrandSettings settings, IReadOnlyList<BrandAsset> assets)
    {
        new ValidationErrors()
            .AddIf(!HexColor().IsMatch(settings.Design.BrandColor ?? ""),
                   "design.brandColor", "Podaj kolor w formacie #RRGGBB.")
            .AddIf(settings.Design.LogoAssetId is { } logo && assets.All(a => a.Id != logo),
                   "design.logoAssetId", "Wybrana grafika logo nie istnieje.")
            .AddIf(settings.Seller.PhotoAssetId is { } photo && assets.All(a => a.Id != photo),
                   "seller.photoAssetId", "Wybrane zdjęcie nie istnieje.")
            .AddIf(settings.Seller.FooterLink is { Length: > 0 } link && !link.StartsWith(
                        "https://", StringComparison.OrdinalIgnoreCase),
                   "seller.footerLink", "Link musi zaczynać się od https://.")
            .AddIf(settings.Company.Email is { Length: > 0 } ce && !ce.Contains('@', StringComparison.Ordinal),
                   "company.email", "Podaj poprawny adres e-mail.")
            .AddIf(settings.Seller.Email is { Length: > 0 } se && !se.Contains('@', StringComparison.Ordinal),
                   "seller.email", "Podaj poprawny adres e-mail.")
            .ThrowIfAny();
    }

    /// <summary>
    /// Runs after Validate, so BrandColor is known to match the pattern before it is upper-cased,
    /// e.g. "#a1b2c3" becomes "#A1B2C3". Optional text fields are trimmed, and blank ones become
    /// null.
    /// </summary>
    private static BrandSettings Normalize(BrandSettings s) => s with
    {
        Company = s.Company with
        {
            Name = s.Company.Name.Trim(),
            Tagline = Clean(s.Company.Tagline),
            Address = Clean(s.Company.Address),
            TaxId = Clean(s.Company.TaxId),
            Phone = Clean(s.Company.Phone),
            Email = Clean(s.Company.Email),
            Website = Clean(s.Company.Website)
        },
        Seller = s.Seller with
        {
            Name = Clean(s.Seller.Name),
            Role = Clean(s.Seller.Role),
            Phone = Clean(s.Seller.Phone),
            Email = Clean(s.Seller.Email),
            FooterLink = Clean(s.Seller.FooterLink)
        },
        Design = s.Design with { BrandColor = s.Design.BrandColor.ToUpperInvariant() }
    };

    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Zero-padded to four digits so names sort in order: version 7 gives "0007.json", and version
    /// 12345 gives "12345.json".
    /// </summary>
    private string VersionFile(int version) => Path.Combine(VersionsFolder, $"{version:0000}.json");

    /// <summary>
    /// A missing index file counts as no assets, so the first upload starts from an empty list.
    /// </summary>
    private async Task<IReadOnlyList<BrandAsset>> LoadAssetsAsync(CancellationToken cancellationToken) =>
        await ReadAsync<List<BrandAsset>>(AssetsIndex, cancellationToken) is { } assets
            ? assets
            : [];

    private Task SaveAssetsAsync(IReadOnlyList<BrandAsset> assets, CancellationToken cancellationToken) =>
        AtomicFile.WriteAllTextAsync(AssetsIndex, JsonSerializer.Serialize(assets, Json),
                                     cancellationToken);

    /// <summary>
    /// Returns null when the file does not exist; otherwise the result is whatever the deserializer
    /// produces.
    /// </summary>
    private static async Task<T?> ReadAsync<T>(string path, CancellationToken cancellationToken)
        where T : class
    {
        if (!File.Exists(path)) return null;
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, Json, cancellationToken);
    }

    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial Regex HexColor();
}

/// <summary>Wynik oczyszczenia SVG: plik bezpieczny + informacja dla administratora co usunięto.</summary>
public sealed record SvgSanitizeResult(
    string Svg,
    int Scripts,
    int EventHandlers,
    int ExternalReferences)
{
    /// <summary>
    /// True when the sanitizer removed at least one script, event handler or external reference.
    /// </summary>
    public bool Changed => Scripts + EventHandlers + ExternalReferences > 0;

    /// <summary>Opis jednym zdaniem z liczebnikami - np. "usunięto 2 skrypty i 1 obsługę zdarzenia".</summary>
    public string? Note
    {
        // Only non-zero counters are listed. Two parts are joined with " i ", and three as "A, B i
        // C". With nothing removed, the result is null, and Prepare then stores no note.
        get
        {
            var parts = new List<string>();
            if (Scripts > 0) parts.Add(Count(Scripts, "skrypt", "skrypty", "skryptów"));
            if (EventHandlers > 0) parts.Add(Count(EventHandlers, "obsługę zdarzenia", "obsługi zdarzeń", "obsług zdarzeń"));
            if (ExternalReferences > 0)
                parts.Add(Count(ExternalReferences, "odwołanie zewnętrzne",
                                "odwołania zewnętrzne", "odwołań zewnętrznych"));
            return parts.Count == 0
                ? null
                : "usunięto " + (parts.Count == 1
                    ? parts[0]
                    : string.Join(", ", parts[..^1]) + " i " + parts[^1]);
        }
    }

    /// <summary>
    /// Polish plural choice: 1 takes the first form. Numbers ending in 2–4, except those ending in
    /// 12–14, take the second. All others take the third. Example: 22 gives "22 skrypty", while 12
    /// and 5 give "12 skryptów" and "5 skryptów".
    /// </summary>
    private static string Count(int n, string one, string few, string many)
    {
        var word = n == 1 ? one
            : n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14 ? few
            : many;
        return $"{n} {word}";
    }
}
