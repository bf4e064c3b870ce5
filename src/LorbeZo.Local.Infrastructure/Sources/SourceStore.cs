/*
 * Keeps each offer's source materials on disk under the offer folder, with one folder per material
 * version, and reads them back as typed JSON. Writing an original or a web capture returns the
 * path relative to the offer folder, its SHA-256 and its size. OriginalPath later turns that
 * forward-slash relative path back into a full path. Readings, corrected readings and analyses sit
 * beside the original in the version folder, while the offer's decision state sits once in the
 * materials folder. State changes go through a per-offer semaphore, so read-modify-write cycles
 * for one offer run one at a time.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorbeZo.Local.Core.Documents;
using LorbeZo.Local.Core.Sources;
using LorbeZo.Local.Infrastructure.Storage;

namespace LorbeZo.Local.Infrastructure.Sources;

/// <summary>
/// Pliki materiałów źródłowych oferty: <c>Oferty/&lt;id&gt;/materials/&lt;materiał&gt;/v&lt;N&gt;/</c> z oryginałem,
/// odczytem (i poprawionym odczytem), analizą i zapisem strony; obok stan decyzji i zastosowań oferty.
/// </summary>
public sealed class SourceStore(FileOfferRepository offers)
{
    /// <summary>
    /// These are file names inside a version folder, except the materials folder itself and the
    /// state file, which sits directly in the materials folder.
    /// </summary>
    private const string MaterialsFolder = "materials";
    private const string ReadingFile = "reading.json";
    private const string CorrectedReadingFile = "reading.corrected.json";
    private const string AnalysisFile = "analysis.json";
    private const string CaptureFile = "capture.json";
    private const string PreviewFile = "preview.png";
    private const string StateFile = "state.json";

    /// <summary>Format plików JSON źródeł (i kolejki zadań): ustawienia webowe, enumy jako tekst.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// One semaphore per offer id, created on the first UpdateStateAsync for that offer and kept
    /// for the life of this instance; updates to different offers do not wait on each other.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> stateLocks = new(StringComparer.Ordinal);

    /// <summary>Plik JSON albo null, gdy go nie ma.</summary>
    public static async Task<T?> LoadAsync<T>(string path, CancellationToken cancellationToken)
    {
        // A missing file is a normal case and yields default (null for the reference types loaded
        // here) instead of throwing; a file whose content does not parse still throws from the
        // deserializer.
        if (!File.Exists(path)) return default;
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, Json, cancellationToken);
    }

    /// <summary>SHA-256 pliku (małe litery hex).</summary>
    public static async Task<string> Sha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        // The hash is taken over the bytes as they are stored on disk, so callers that hash right
        // after writing get the hash of what was actually written.
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
    }

    /// <summary>Skrót treści odczytu — zmiana odczytu unieważnia analizę.</summary>
    public static string ReadingHash(DocumentText text)
        => Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(text, Json)));

    /// <summary>Skrót samej treści strony (bloki), bez zrzutu i czasu pobrania.</summary>
    public static string WebContentHash(WebCapture capture)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join('\n', capture.Blocks.Select(b => b.Kind + "\t" + b.Text)))));

    /// <summary>Katalog materiałów oferty (w nim <c>&lt;materiał&gt;/</c>).</summary>
    public string ReferencesFolder(string offerId) => Path.Combine(offers.OfferFolder(offerId), MaterialsFolder);

    /// <summary>
    /// For example, materialId m1 and version 2 give &lt;offer folder&gt;/materials/m1/v2.
    /// </summary>
    private string VersionFolder(string offerId, string materialId, int version)
        => Path.Combine(ReferencesFolder(offerId), materialId, "v" + version);

    /// <summary>
    /// Builds the stored relative path with forward slashes on every platform, e.g.
    /// materials/m1/v2/a.pdf; OriginalPath converts the slashes back when it resolves the path.
    /// </summary>
    private static string Relative(string materialId, int version, string fileName)
        => $"{MaterialsFolder}/{materialId}/v{version}/{fileName}";

    /// <summary>Zapisuje oryginał wersji materiału; zwraca ścieżkę względną do folderu oferty, SHA-256 i rozmiar.</summary>
    public async Task<(string File, string Sha256, long Size)> SaveOriginalAsync(
        string offerId, string materialId, int version, string fileName, Stream content, CancellationToken cancellationToken)
    {
        // Path.GetFileName drops any directory part of the supplied name, so only its last segment
        // lands in the version folder; the whole relative path is then checked before anything
        // touches the disk.
        var relative = Relative(materialId, version, Path.GetFileName(fileName));
        if (!SourceMaterials.IsSafeRelativePath(relative))
            throw new ArgumentException("Niepoprawna nazwa pliku materiału.", nameof(fileName));
        var path = Path.Combine(offers.OfferFolder(offerId), relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // FileMode.Create overwrites an existing original of the same name; the stream is closed
        // at the end of this block, before hashing reopens the file for reading.
        await using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            await content.CopyToAsync(file, cancellationToken);
        return (relative, await Sha256Async(path, cancellationToken), new FileInfo(path).Length);
    }

    /// <summary>Zamraża pobraną stronę: tekst jako JSON (to plik wersji) i zrzut jako PNG.</summary>
    public async Task<(string File, string Sha256, long Size)> SaveWebCaptureAsync(
        string offerId, string materialId, int version, WebCapture capture, CancellationToken cancellationToken)
    {
        var folder = VersionFolder(offerId, materialId, version);
        // The preview bytes are cleared before serializing, so capture.json holds only the page
        // data, and the returned hash and size describe that JSON, not the PNG.
        var json = JsonSerializer.Serialize(capture with { Preview = null }, Json);
        var path = Path.Combine(folder, CaptureFile);
        await AtomicFile.WriteAllTextAsync(path, json, cancellationToken);
        // The PNG is written only for a non-empty preview; without it no preview file exists, and
        // WebCaptureAsync then returns the capture without one.
        if (capture.Preview is { Length: > 0 } preview)
            await File.WriteAllBytesAsync(Path.Combine(folder, PreviewFile), preview, cancellationToken);
        return (Relative(materialId, version, CaptureFile), await Sha256Async(path, cancellationToken), new FileInfo(path).Length);
    }

    /// <summary>Zamrożona strona wersji (ze zrzutem, jeśli jest) albo null.</summary>
    public async Task<WebCapture?> WebCaptureAsync(string offerId, SourceVersion version, CancellationToken cancellationToken)
    {
        // The capture JSON is located through the version's stored file path, and the preview is
        // looked for in that same folder.
        var path = OriginalPath(offerId, version);
        var capture = await LoadAsync<WebCapture>(path, cancellationToken);
        var preview = Path.Combine(Path.GetDirectoryName(path)!, PreviewFile);
        return capture is not null && File.Exists(preview)
            ? capture with { Preview = await File.ReadAllBytesAsync(preview, cancellationToken) }
            : capture;
    }

    /// <summary>Ścieżka pliku wersji; materiał z v1 (sama nazwa pliku) leży w folderze oferty.</summary>
    public string OriginalPath(string offerId, SourceVersion version)
        => Path.Combine(offers.OfferFolder(offerId), version.File.Replace('/', Path.DirectorySeparatorChar));

    public string PreviewPath(string offerId, string materialId, int version)
        => Path.Combine(VersionFolder(offerId, materialId, version), PreviewFile);

    /// <summary>Odczyt zapisany obok pliku z v1 (DocumentText jako JSON).</summary>
    public string LegacyTextPath(string offerId, SourceVersion version) => OriginalPath(offerId, version) + ".text.json";

    public Task<StoredReading?> ReadingAsync(string offerId, string materialId, int version, CancellationToken cancellationToken)
        => LoadAsync<StoredReading>(Path.Combine(VersionFolder(offerId, materialId, version), ReadingFile), cancellationToken);

    /// <summary>
    /// EffectiveReadingAsync prefers this file over reading.json whenever it exists.
    /// </summary>
    public Task<StoredReading?> CorrectedReadingAsync(string offerId, string materialId, int version, CancellationToken cancellationToken)
        => LoadAsync<StoredReading>(Path.Combine(VersionFolder(offerId, materialId, version), CorrectedReadingFile), cancellationToken);

    /// <summary>Odczyt, z którego korzysta analiza: poprawiony, a bez poprawki — odczytany.</summary>
    public async Task<StoredReading?> EffectiveReadingAsync(string offerId, string materialId, int version, CancellationToken cancellationToken)
        => await CorrectedReadingAsync(offerId, materialId, version, cancellationToken)
            ?? await ReadingAsync(offerId, materialId, version, cancellationToken);

    public Task SaveReadingAsync(string offerId, string materialId, int version, StoredReading reading, CancellationToken cancellationToken)
        => SaveAsync(Path.Combine(VersionFolder(offerId, materialId, version), ReadingFile), reading, cancellationToken);

    public Task SaveCorrectedReadingAsync(string offerId, string materialId, int version, StoredReading reading, CancellationToken cancellationToken)
        => SaveAsync(Path.Combine(VersionFolder(offerId, materialId, version), CorrectedReadingFile), reading, cancellationToken);

    /// <summary>
    /// Removing the corrected file makes EffectiveReadingAsync fall back to the original
    /// reading.json.
    /// </summary>
    public void DeleteCorrectedReading(string offerId, string materialId, int version)
    {
        var path = Path.Combine(VersionFolder(offerId, materialId, version), CorrectedReadingFile);
        if (File.Exists(path)) File.Delete(path);
    }

    public Task<SourceAnalysis?> AnalysisAsync(string offerId, string materialId, int version, CancellationToken cancellationToken)
        => LoadAsync<SourceAnalysis>(Path.Combine(VersionFolder(offerId, materialId, version), AnalysisFile), cancellationToken);

    /// <summary>
    /// The target folder comes from the analysis itself, so its MaterialId and Version must be set
    /// before saving.
    /// </summary>
    public Task SaveAnalysisAsync(string offerId, SourceAnalysis analysis, CancellationToken cancellationToken)
        => SaveAsync(Path.Combine(VersionFolder(offerId, analysis.MaterialId, analysis.Version), AnalysisFile), analysis, cancellationToken);

    /// <summary>Decyzje i zastosowania propozycji oferty (nowy stan, gdy pliku brak).</summary>
    public async Task<SourceState> StateAsync(string offerId, CancellationToken cancellationToken)
        => await LoadAsync<SourceState>(StatePath(offerId), cancellationToken) ?? new SourceState();

    /// <summary>Zmienia stan pod blokadą oferty i zapisuje go atomowo.</summary>
    public async Task<SourceState> UpdateStateAsync(string offerId, Func<SourceState, SourceState> change, CancellationToken cancellationToken)
    {
        // GetOrAdd returns the stored instance even when a concurrent caller's factory also ran,
        // so all callers for one offer wait on the same semaphore.
        var gate = stateLocks.GetOrAdd(offerId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Load, change and save all happen under the gate, so two concurrent updates for one
            // offer cannot both start from the same old state and lose one of the changes; a
            // missing state file starts from a new SourceState.
            var state = change(await StateAsync(offerId, cancellationToken));
            await SaveAsync(StatePath(offerId), state, cancellationToken);
            return state;
        }
        finally
        {
            // Released in finally, so a throwing change or a failed save does not leave the offer
            // locked for later callers.
            gate.Release();
        }
    }

    private string StatePath(string offerId) => Path.Combine(ReferencesFolder(offerId), StateFile);

    /// <summary>
    /// Every JSON file written here goes through AtomicFile with the shared options, so enums are
    /// stored as text, matching what LoadAsync expects.
    /// </summary>
    private static Task SaveAsync<T>(string path, T value, CancellationToken cancellationToken)
        => AtomicFile.WriteAllTextAsync(path, JsonSerializer.Serialize(value, Json), cancellationToken);
}

/// <summary>
/// Zapisany odczyt dokumentu: użyty ekstraktor, dostępność OCR, tekst i czas odczytu.
/// </summary>
#pragma warning disable IDE0055
public sealed record StoredReading(
    string Extractor,
    bool OcrAvailable,
    DocumentText Text,
    DateTime ReadAt)
{
    /// <summary>Ekstraktor wpisywany, gdy operator <i>własną ręką</i> poprawia odczyt.
    /// </summary>
    public const string UserCorrected = "user";
}
#pragma warning restore IDE0055
