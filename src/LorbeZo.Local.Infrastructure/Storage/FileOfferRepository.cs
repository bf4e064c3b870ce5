/*
 * Stores each offer as a markdown file in its own folder under the offers root, serialized by
 * OfferMarkdownSerializer and written through AtomicFile. Every path starts from OfferFolder,
 * which rejects ids that do not match SafeId before they reach Path.Combine. CreateAsync and
 * SaveAsync hold a per-id semaphore from LockAsync for their whole read, check and write sequence.
 * FindAsync, the revision readers and ScanAsync read without that semaphore. A version pairs the
 * stored revision number with the SHA-256 of the exact file text, so a hand edit that keeps the
 * revision number still changes the version.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Infrastructure.Documents;

namespace LorbeZo.Local.Infrastructure.Storage;

/// <summary>
/// Repozytorium plikowe ofert: folder
/// <c>Oferty/&lt;id&gt;/offer.md</c>, zapis przez <see cref="AtomicFile"/> z kontrolą
/// optymistyczną, blokadą per oferta, idempotencją po <c>lastOperationId</c> i
/// kopią poprzedniej rewizji w <c>revisions/</c>.
/// </summary>
public sealed class FileOfferRepository : IOfferRepository
{
    private readonly DataPaths _paths;

    public FileOfferRepository(DataPaths paths)
    {
        _paths = paths;
    }
    public const string OfferFileName = "offer.md";
    public const string RevisionsFolder = "revisions";
    public const string AssetsFolder = "assets";
    public const string ExportsFolder = "exports";

    /// <summary>
    /// Two shapes are accepted: a 2–8 letter prefix, an underscore and 8–64 lowercase alphanumerics
    /// (for example "of_a1b2c3d4"), or 3–64 lowercase letters, digits and hyphens. Neither shape
    /// allows a dot or a path separator, so the combined path stays one level below OffersRoot.
    /// </summary>
    private static readonly Regex SafeId = new(@"^[a-z]{2,8}_[a-z0-9]{8,64}$|^[a-z0-9-]{3,64}$", RegexOptions.Compiled);

    /// <summary>Katalog oferty <c>Oferty/&lt;id&gt;/</c> — jedyna ścieżka identyfikatora.</summary>
    public string OfferFolder(string offerId)
    {
        if (!SafeId.IsMatch(offerId))
        {
            throw new ArgumentException("Niepoprawny identyfikator oferty.", nameof(offerId));
        }

        return Path.Combine(_paths.OffersRoot, offerId);
    }

    private string OfferFile(string offerId) => Path.Combine(OfferFolder(offerId), OfferFileName);

    // Blokada per oferta. Semafory żyją tyle co proces.
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks =
        new(StringComparer.Ordinal);

    public async Task<StoredOffer> CreateAsync(OfferDocument document, CancellationToken cancellationToken)
    {
        var id = document.Metadata.Id;
        var folder = OfferFolder(id);
        // The lock is taken before the existence check, so two concurrent creates of the same id
        // cannot both pass it.
        await using var _ = await LockAsync(id, cancellationToken);

        if (File.Exists(OfferFile(id)))
        {
            throw new InvalidOperationException($"Oferta {id} już istnieje.");
        }

        // Creating the assets and exports subfolders also creates the offer folder itself.
        Directory.CreateDirectory(Path.Combine(folder, AssetsFolder));
        Directory.CreateDirectory(Path.Combine(folder, ExportsFolder));

        var text = OfferMarkdownSerializer.Serialize(document);
        await AtomicFile.WriteAllTextAsync(OfferFile(id), text, cancellationToken);

        // The hash is computed over the same text that was written, so it matches the hash a later
        // read of the unchanged file produces.
        return new StoredOffer(document, new OfferVersion(document.Metadata.Revision, AtomicFile.Sha256(text)));
    }

    public async Task<StoredOffer?> FindAsync(string offerId, CancellationToken cancellationToken)
    {
        var path = OfferFile(offerId);
        if (!File.Exists(path))
        {
            return null;
        }

        var text = await File.ReadAllTextAsync(path, cancellationToken);
        var document = OfferMarkdownSerializer.Parse(text);
        return new StoredOffer(document, new OfferVersion(document.Metadata.Revision, AtomicFile.Sha256(text)));
    }

    /// <summary>
    /// Zapisuje nową rewizję oferty: porównanie oczekiwanej
    /// wersji z bieżącym plikiem → przy niezgodności <see cref="OfferConflictException"/>
    /// (409); poprzednia rewizja trafia do <c>revisions/</c> przed nadpisaniem
    /// głównego pliku; zapis atomowy zwiększa <c>revision</c> o 1.
    ///
    /// Idempotencja po <c>lastOperationId</c>: powtarzanie zapisu
    /// o tym samym identyfikatorze operacji zwraca aktualny wynik bez nowej
    /// rewizji — kopia historii powstaje wyłącznie przy faktycznej zmianie wersji.
    /// </summary>
    public async Task<StoredOffer> SaveAsync(
        OfferDocument document, OfferVersion expected, string operationId, CancellationToken cancellationToken)
    {
        var id = document.Metadata.Id;
        await using var _ = await LockAsync(id, cancellationToken);

        var path = OfferFile(id);
        if (!File.Exists(path))
        {
            throw new OfferNotFoundException(id);
        }

        // The file is re-read under the lock, so the comparison below uses the file as it is now
        // rather than the caller's copy.
        var currentText = await File.ReadAllTextAsync(path, cancellationToken);
        var currentDocument = OfferMarkdownSerializer.Parse(currentText);
        var current = new OfferVersion(currentDocument.Metadata.Revision, AtomicFile.Sha256(currentText));

        // Zapis retry po utracie odpowiedzi: wynik bez nowej rewizji i jej kopii.
        if (currentDocument.Metadata.LastOperationId == operationId)
        {
            // A matching operation id returns the stored state even when expected is stale, so
            // this check has to come before the version comparison.
            return new StoredOffer(currentDocument, current);
        }

        // Any difference from the version the caller last read throws, and the exception carries
        // the current version so the caller can reload it.
        if (current != expected)
        {
            throw new OfferConflictException(current);
        }

        // The revision comes from the file, not from the incoming document. If the file holds
        // revision 3, the saved document becomes 4 whatever revision the caller sent.
        var next = document with
        {
            Metadata = document.Metadata with
            {
                Revision = currentDocument.Metadata.Revision + 1,
                LastOperationId = operationId
            }
        };
        var nextText = OfferMarkdownSerializer.Serialize(next);

        // Poprzednia wersja trafia do revisions/ przed nadpisaniem.
        var revisionPath = Path.Combine(
            Path.Combine(OfferFolder(id), RevisionsFolder),
            RevisionFileName(currentDocument.Metadata.Revision));
        // The copy is written before the main file. If the main write then fails,
        // revisions/0003.md exists but offer.md still holds revision 3, and a retry overwrites
        // that same copy.
        await AtomicFile.WriteAllTextAsync(revisionPath, currentText, cancellationToken);

        // Zapis atomowy bieżącej wersji.
        await AtomicFile.WriteAllTextAsync(path, nextText, cancellationToken);
        return new StoredOffer(next, new OfferVersion(next.Metadata.Revision, AtomicFile.Sha256(nextText)));
    }

    public Task<IReadOnlyList<OfferRevisionInfo>> GetRevisionsAsync(string offerId, CancellationToken cancellationToken)
    {
        var revisionsRoot = Path.Combine(OfferFolder(offerId), RevisionsFolder);
        if (!Directory.Exists(revisionsRoot))
        {
            return Task.FromResult<IReadOnlyList<OfferRevisionInfo>>([]);
        }

        // Names that are not plain digits parse to 0 and are dropped: "0003.md" gives 3, while
        // "notes.md" is excluded. The timestamps are file write times.
        IReadOnlyList<OfferRevisionInfo> revisions =
        [
            .. Directory.EnumerateFiles(revisionsRoot, "*.md")
                .Select(path => new
                {
                    Path = path,
                    Revision = ParseRevision(Path.GetFileNameWithoutExtension(path))
                })
                .Where(x => x.Revision > 0)
                .OrderBy(x => x.Revision)
                .Select(x => new OfferRevisionInfo(x.Revision, File.GetLastWriteTimeUtc(x.Path)))
        ];
        return Task.FromResult(revisions);
    }

    public async Task<OfferDocument?> GetRevisionAsync(string offerId, int revision, CancellationToken cancellationToken)
    {
        var path = Path.Combine(OfferFolder(offerId), RevisionsFolder, RevisionFileName(revision));
        if (File.Exists(path))
        {
            return OfferMarkdownSerializer.Parse(await File.ReadAllTextAsync(path, cancellationToken));
        }

        // Bieżąca rewizja nie ma kopii w revisions/ (powstaje przy KOLEJNYM zapisie).
        var current = await FindAsync(offerId, cancellationToken);
        // The current revision lives only in offer.md. With copies 1–3 and the file at 4, asking
        // for 4 reads offer.md, and asking for 5 returns null.
        return current?.Document.Metadata.Revision == revision ? current.Document : null;
    }

    /// <summary>
    /// Skanuje <c>Oferty/</c>. Pliki o niepoprawnym formacie
    /// lub z identyfikatorem niezgodnym z nazwą folderu dają <c>Error</c> per
    /// oferta, reszta ładuje się dalej. Foldery bez <c>offer.md</c> są pomijane.
    /// </summary>
    public async IAsyncEnumerable<OfferScanResult> ScanAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // A missing offers root yields an empty sequence instead of throwing.
        if (!Directory.Exists(_paths.OffersRoot))
        {
            yield break;
        }

        foreach (var folder in Directory.EnumerateDirectories(_paths.OffersRoot))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = Path.GetFileName(folder);
            var file = Path.Combine(folder, OfferFileName);
            // Katalog bez offer.md to nie oferta.
            if (!File.Exists(file))
            {
                continue;
            }

            StoredOffer? stored = null;
            string? error = null;
            try
            {
                var text = await File.ReadAllTextAsync(file, cancellationToken);
                var document = OfferMarkdownSerializer.Parse(text);
                // An id that differs from the folder name is reported as an error, because every
                // other method locates offers by folder name.
                if (document.Metadata.Id != name)
                {
                    error = $"Identyfikator w pliku ({document.Metadata.Id}) nie zgadza się z nazwą folderu.";
                }
                else
                {
                    stored = new StoredOffer(document, new OfferVersion(document.Metadata.Revision, AtomicFile.Sha256(text)));
                }
            }
            catch (OfferFormatException exception)
            {
                // Only format errors become a per-offer result. Other exceptions, such as I/O
                // failures, are not caught here and end the enumeration.
                error = exception.Message;
            }

            // The result is yielded after the try block because C# does not allow yield return
            // inside a try that has a catch clause.
            yield return new OfferScanResult(name, stored, error);
        }
    }

    /// <summary>
    /// Zero padding to four digits gives 12 → "0012.md". Beyond 9999 more digits appear, as in
    /// 12345 → "12345.md", and ParseRevision reads both forms back.
    /// </summary>
    private static string RevisionFileName(int revision) =>
        revision.ToString("0000", CultureInfo.InvariantCulture) + ".md";

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, so only all-digit names parse. Any
    /// other name gives 0, which GetRevisionsAsync filters out.
    /// </summary>
    private static int ParseRevision(string name) =>
        int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var revision) ? revision : 0;

    private async Task<Releaser> LockAsync(string offerId, CancellationToken cancellationToken)
    {
        // One semaphore is created per id on first use and kept for the process lifetime. Under a
        // race GetOrAdd may build an extra semaphore, but only one is stored and returned.
        var gate = _locks.GetOrAdd(offerId, _ => new SemaphoreSlim(1, 1));
        // Cancellation during the wait throws before any Releaser exists, so a wait that never
        // acquired the semaphore is never released.
        await gate.WaitAsync(cancellationToken);
        return new Releaser(gate);
    }

    private readonly struct Releaser(SemaphoreSlim gate) : IAsyncDisposable
    {
        /// <summary>
        /// This runs when the caller's await using scope ends, including on exceptions, so each
        /// successful LockAsync is paired with exactly one Release.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            gate.Release();
            return ValueTask.CompletedTask;
        }
    }
}
