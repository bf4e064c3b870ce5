/*
 * Manages an offer's source materials and their analysis jobs; the partial class files share its
 * injected services and the constants below. Uploads and link captures store originals through
 * SourceStore, add materials to the offer via OfferService.UpdateAsync and then queue a job.
 * Excluding a material cancels its active job. Re-analysis, confirmation, next-page and correction
 * requests stop any running job of that material before queuing a new one. Several write methods
 * compare the expected offer version and return early when the same operation id was already
 * saved.
 */
using Microsoft.Extensions.DependencyInjection;
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Api.Endpoints;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Documents;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Pricing;
using LorbeZo.Local.Core.Sources;
using LorbeZo.Local.Core.Units;
using LorbeZo.Local.Infrastructure.Ai;
using LorbeZo.Local.Infrastructure.Data;
using LorbeZo.Local.Infrastructure.Documents;
using LorbeZo.Local.Infrastructure.Rendering;
using LorbeZo.Local.Infrastructure.Sources;
using Microsoft.Extensions.Logging;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;

namespace LorbeZo.Local.Api.Sources;

internal sealed partial class SourceService(
    OfferService offers,
    IOfferRepository repository,
    SourceStore store,
    SourceJobQueue queue,
    DocumentTextExtractor extractor,
    ICatalogRepository catalog,
    IOfferCostRepository costs,
    OfferHistoryService history,
    IServiceProvider services,
    TimeProvider clock,
    ILogger<SourceService> log)
{
    /// <summary>How long an analysis waits for a busy local model before it gives up.</summary>
    public static readonly TimeSpan ModelWait = TimeSpan.FromMinutes(30);

    /// <summary>From this share of low-confidence OCR lines on, the reading is treated as doubtful.</summary>
    public const double DoubtfulShare = 0.30;

    /// <summary>
    /// Links are available only when a web page capture service is registered.
    /// </summary>
    public bool LinksAvailable => services.GetService<IWebPageCapture>() is not null;
    public bool OcrAvailable => extractor.OcrAvailable;

    /// <summary>
    /// An analysis counts as current when it was saved for the current version number with the same
    /// file hash. Unlike the cache check in EnsureAnalysisAsync, reading hash and prompt version
    /// are not compared.
    /// </summary>
    private async Task<SourceAnalysis?> CurrentAnalysisAsync(string offerId, SourceMaterial material, CancellationToken cancellationToken)
    {
        var version = material.Current;
        var analysis = await store.AnalysisAsync(offerId, material.Id, version.Number, cancellationToken);
        return analysis?.Version == version.Number && analysis.Sha256 == version.Sha256 ? analysis : null;
    }

    /// <summary>Uploads new files and returns the updated offer. Materials are saved under a safe file
    /// name, keep their original name for display, are deduplicated by SHA256 across the whole offer
    /// and capped at 40 per offer.</summary>
    public async Task<StoredOffer> AddFilesAsync(
        string offerId, OfferVersion expected, IReadOnlyList<Microsoft.AspNetCore.Http.IFormFile> files,
        CancellationToken cancellationToken)
    {
        // Every file is validated before the offer is loaded, and all errors are reported
        // together.
        var validation = new ValidationErrors();
        validation.AddIf(files.Count == 0, nameof(files), "Wybierz plik.");
        validation.AddIf(files.Count > SourceMaterials.MaxFilesPerUpload, nameof(files), "Dodaj najwyżej 10 plików naraz.");
        foreach (var file in files)
        {
            var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
            // DOC gets its own message and is kept out of the generic extension error.
            validation.AddIf(extension == ".doc", nameof(files), $"„{file.FileName}”: starszy format DOC — zapisz dokument jako DOCX lub PDF.");
            validation.AddIf(extension != ".doc" && !SourceMaterials.FileExtensions.Contains(extension), nameof(files), $"„{file.FileName}”: dodaj plik PDF, PNG, JPG, DOCX, TXT lub Markdown.");
            // Both empty files and files above the size limit are rejected.
            validation.AddIf(file.Length is > SourceMaterials.MaxFileBytes or 0, nameof(files), $"„{file.FileName}”: plik musi mieć od 1 B do 25 MB.");
        }
        validation.ThrowIfAny();

        var stored = await offers.GetAsync(offerId, cancellationToken);
        if (stored.Version != expected) throw new OfferConflictException(stored.Version);
        // The cap counts every material, excluded ones included, plus the whole upload.
        if (stored.Document.Metadata.References.Count + files.Count > SourceMaterials.MaxPerOffer)
            throw Invalid(nameof(files), "Oferta może mieć najwyżej 40 materiałów — wyłącz lub zastąp starsze.");
        var added = new List<SourceMaterial>();
        var now = Now();
        // Hashes of every version of every material, with their names, so an upload matching any
        // older version is also a duplicate.
        var taken = stored.Document.Metadata.References.SelectMany(m => m.Versions.Select(v => (v.Sha256, m.Name))).ToList();
        foreach (var file in files)
        {
            var id = SourceMaterials.NewId();
            var fileName = SafeFileName(file.FileName);
            string relative, sha;
            long size;
            await using (var stream = file.OpenReadStream())
                (relative, sha, size) = await store.SaveOriginalAsync(offerId, id, 1, fileName, stream, cancellationToken);
            // The property pattern tells a real hit from the default tuple that FirstOrDefault
            // returns on no match.
            if (taken.FirstOrDefault(k => k.Item1 == sha) is { Item1: not null } duplicate)
            {
                // This material's folder and the folders of all files already accepted in this
                // upload are deleted before the error; existing materials are untouched.
                Directory.Delete(Path.Combine(store.ReferencesFolder(offerId), id), true);
                foreach (var earlier in added) Directory.Delete(Path.Combine(store.ReferencesFolder(offerId), earlier.Id), true);
                throw Invalid(nameof(files), $"„{file.FileName}” jest już w materiałach oferty jako „{duplicate.Name}”.");
            }
            // Adding the new hash catches duplicates within the same upload as well.
            taken.Add((sha, fileName));
            added.Add(new SourceMaterial
            {
                Id = id,
                Kind = SourceKind.File,
                Name = Path.GetFileName(file.FileName).Trim() is { Length: > 0 } name ? name[..Math.Min(name.Length, 160)] : fileName,
                AddedAt = now,
                Versions = [new SourceVersion { Number = 1, File = relative, Sha256 = sha, SizeBytes = size, AddedAt = now }]
            });
        }

        // Uploads use a fresh operation id, so each call is saved as its own operation.
        var saved = await offers.UpdateAsync(offerId, expected, Ids.Operation(), document => document with
        {
            Metadata = document.Metadata with { References = [.. document.Metadata.References, .. added] }
        }, cancellationToken);
        // Jobs are queued only after the offer has been saved with the new materials.
        foreach (var material in added)
            await queue.EnqueueAsync(offerId, material.Id, 1, cancellationToken);
        return saved;
    }

    /// <summary>Captures an https page server-side and adds it as a source material with its text
    /// frozen. A page with fewer than 20 characters of text is not added (typically it needs a
    /// login).</summary>
    public async Task<StoredOffer> AddLinkAsync(
        string offerId, OfferVersion expected, string operationId, string url,
        CancellationToken cancellationToken)
    {
        var stored = await offers.GetAsync(offerId, cancellationToken);
        // A replay returns the saved offer without capturing the page again.
        if (stored.Document.Metadata.LastOperationId == operationId) return stored;
        if (stored.Version != expected) throw new OfferConflictException(stored.Version);
        // UrlGuard.Parse returns null for an address it does not accept, which becomes a
        // validation error.
        var uri = UrlGuard.Parse(url) ?? throw Invalid(nameof(url), "Wpisz adres strony zaczynający się od https:// (adresy lokalne i sieci firmowej są niedostępne).");
        if (stored.Document.Metadata.References.Count >= SourceMaterials.MaxPerOffer)
            throw Invalid(nameof(url), "Oferta może mieć najwyżej 40 materiałów — wyłącz lub zastąp starsze.");
        // The page is captured before anything is written, so a failed capture leaves no files or
        // material.
        var capture = await CaptureAsync(uri, cancellationToken);
        var id = SourceMaterials.NewId();
        var (file, sha, size) = await store.SaveWebCaptureAsync(offerId, id, 1, capture, cancellationToken);
        var now = Now();
        var versioned = new SourceVersion
        {
            Number = 1, File = file, Sha256 = sha, SizeBytes = size, AddedAt = now,
            Url = uri.AbsoluteUri, FinalUrl = capture.FinalUrl.AbsoluteUri, Title = capture.Title
        };
        var material = new SourceMaterial
        {
            Id = id,
            Kind = SourceKind.Web,
            Name = capture.Title is { Length: > 0 } title ? title[..Math.Min(title.Length, 160)] : capture.FinalUrl.Host,
            AddedAt = now,
            Versions = [versioned]
        };
        var saved = await offers.UpdateAsync(offerId, expected, operationId, d => d with
        {
            Metadata = d.Metadata with { References = [.. d.Metadata.References, material] }
        }, cancellationToken);
        await queue.EnqueueAsync(offerId, id, 1, cancellationToken);
        return saved;
    }

    /// <summary>Captures the material's URL again and, when its text changed, adds a new version and
    /// queues its analysis. Unchanged text adds nothing and returns Changed = false.</summary>
    public async Task<(StoredOffer Offer, bool Changed)> RefreshLinkAsync(
        string offerId, string materialId, OfferVersion expected, string operationId, CancellationToken cancellationToken)
    {
        var current = await offers.GetAsync(offerId, cancellationToken);
        // A replay reports Changed as true without capturing again.
        if (current.Document.Metadata.LastOperationId == operationId) return (current, true);
        if (current.Version != expected) throw new OfferConflictException(current.Version);
        var material = Material(current.Document, materialId);
        // Only a web material whose stored URL still passes UrlGuard.Parse can be refreshed.
        if (material.Kind != SourceKind.Web || material.Current.Url is not { } source || UrlGuard.Parse(source) is not { } uri)
            throw Invalid("materialId", "Odświeżyć można tylko materiał ze strony internetowej.");
        var capture = await CaptureAsync(uri, cancellationToken);
        // An unchanged page adds no version.
        if (await store.WebCaptureAsync(offerId, material.Current, cancellationToken) is { } frozen
            && SourceStore.WebContentHash(frozen) == SourceStore.WebContentHash(capture))
            return (current, false);
        // The next version number follows the count of versions. Example: two versions give number
        // 3.
        var number = material.Versions.Count + 1;
        var (relative, sha, size) = await store.SaveWebCaptureAsync(offerId, materialId, number, capture, cancellationToken);
        var now = Now();
        var version = new SourceVersion
        {
            Number = number, File = relative, Sha256 = sha, SizeBytes = size, AddedAt = now,
            Url = uri.AbsoluteUri, FinalUrl = capture.FinalUrl.AbsoluteUri, Title = capture.Title
        };
        var saved = await offers.UpdateAsync(offerId, expected, operationId, document => document with
        {
            Metadata = document.Metadata with
            {
                References = document.Metadata.References.Select(m => m.Id != materialId ? m
                    : m with { Versions = [.. m.Versions, version] }).ToList()
            }
        }, cancellationToken);
        // The new version is queued, so its analysis replaces the old one as current.
        await queue.EnqueueAsync(offerId, materialId, number, cancellationToken);
        return (saved, true);
    }

    public Task<StoredOffer> SetExcludedAsync(string offerId, string materialId, bool excluded, OfferVersion expected, string operationId, CancellationToken cancellationToken)
        => SetExcludedAsync(offerId, [materialId], excluded, expected, operationId, cancellationToken);

    public async Task<StoredOffer> SetExcludedAsync(string offerId, IReadOnlyList<string> materialIds, bool excluded, OfferVersion expected, string operationId, CancellationToken cancellationToken)
    {
        var current = await offers.GetAsync(offerId, cancellationToken);
        // Ids are deduplicated; an empty set is rejected, and an unknown id throws while materials
        // are resolved.
        var ids = materialIds.ToHashSet(StringComparer.Ordinal);
        if (ids.Count == 0) throw Invalid(nameof(materialIds), "Zaznacz materiały.");
        var changed = ids.Select(id => Material(current.Document, id)).Where(m => m.Excluded != excluded).ToList();
        // Nothing to toggle returns the offer as it is, unless this is a replay of the same operation.
        if (changed.Count == 0 && current.Document.Metadata.LastOperationId != operationId) return current;
        var saved = await offers.UpdateAsync(offerId, expected, operationId, d => d with
        {
            Metadata = d.Metadata with
            {
                References =
                [
                    .. d.Metadata.References.Select(m => !ids.Contains(m.Id) ? m : m with { Excluded = excluded })
                ]
            }
        }, cancellationToken);
        // A material leaving the context must not keep burning the single-threaded queue.
        if (excluded)
            foreach (var job in (await queue.ForOfferAsync(offerId, cancellationToken)).Where(j => ids.Contains(j.MaterialId) && j.IsActive))
                await CancelAsync(offerId, job.MaterialId, cancellationToken);
        return saved;
    }

    // ---------------------------------------------------------------- analysis jobs

    /// <summary>(Re)analyses the current version of a material.</summary>
    public async Task<SourceJob> AnalyzeAsync(string offerId, string materialId, CancellationToken cancellationToken)
    {
        var material = Material((await offers.GetAsync(offerId, cancellationToken)).Document, materialId);
        // Excluded materials cannot be analysed; ProcessAsync would cancel such a job anyway.
        if (material.Excluded) throw Invalid(nameof(materialId), "Materiał jest wyłączony z kontekstu — włącz go, aby go przeanalizować.");
        // Any running job of the material is signalled to stop before the new job is queued.
        await CancelRunningAsync(offerId, materialId, cancellationToken);
        return await queue.EnqueueAsync(offerId, materialId, material.Current.Number, cancellationToken, true, false, 1);
    }

    /// <summary>Confirms a doubtful OCR reading and analyzes it (only asked for doubtful readings).</summary>
    public async Task<SourceJob> ContinueAsync(string offerId, string materialId, CancellationToken cancellationToken)
    {
        // No exclusion check here; ProcessAsync ends a job for an excluded material as Cancelled.
        var material = Material((await offers.GetAsync(offerId, cancellationToken)).Document, materialId);
        await CancelRunningAsync(offerId, materialId, cancellationToken);
        return await queue.EnqueueAsync(offerId, materialId, material.Current.Number, cancellationToken, false, true, 1);
    }

    /// <summary>Reads the next batch of pages of a material whose reading stopped early, starting
    /// from the first unread page.</summary>
    public async Task<SourceJob> NextPagesAsync(string offerId, string materialId, CancellationToken cancellationToken)
    {
        var material = Material((await offers.GetAsync(offerId, cancellationToken)).Document, materialId);
        // The extracted reading, not the corrected one, decides which pages remain; no reading
        // means nothing to continue.
        var reading = await store.ReadingAsync(offerId, materialId, material.Current.Number, cancellationToken);
        var next = reading?.Text.PagesForNextBatch() ?? [];
        if (next.Count == 0)
            throw Invalid(nameof(materialId), "Wszystkie strony tego materiału są już odczytane.");
        await CancelRunningAsync(offerId, materialId, cancellationToken);
        // The first page of the next batch is passed as the job's starting page.
        return await queue.EnqueueAsync(offerId, materialId, material.Current.Number, cancellationToken,
            false, true, next[0]);
    }

    public async Task<SourceJob?> CancelAsync(string offerId, string materialId, CancellationToken cancellationToken)
    {
        var job = (await queue.ForOfferAsync(offerId, cancellationToken)).FirstOrDefault(j => j.MaterialId == materialId);
        // A missing or finished job is returned as it is.
        if (job is null || !job.IsActive) return job;
        queue.CancelRunning(job.Id);
        // The updater checks IsActive again, so a job that finished in the meantime keeps its
        // final state.
        return await queue.UpdateAsync(job.Id, j => !j.IsActive ? j : j with
        {
            State = SourceJobState.Cancelled,
            Detail = "Anulowano — możesz ponowić analizę"
        }, cancellationToken);
    }

    /// <summary>Stops a running job of the material, if any, before a new one is queued.</summary>
    private async Task CancelRunningAsync(string offerId, string materialId, CancellationToken cancellationToken)
    {
        // Unlike CancelAsync, this only signals the running work and leaves the job's stored state
        // to the queue.
        var job = (await queue.ForOfferAsync(offerId, cancellationToken)).FirstOrDefault(j => j.MaterialId == materialId);
        if (job is not null && job.IsActive) queue.CancelRunning(job.Id);
    }

    public async Task<(SourceMaterial Material, SourceVersion Version, StoredReading? Reading, bool Corrected)> ReadingAsync(
        string offerId, string materialId, int version, CancellationToken cancellationToken)
    {
        var material = Material((await offers.GetAsync(offerId, cancellationToken)).Document, materialId);
        var v = material.Version(version) ?? throw new EntityNotFoundException("Nie znaleziono wersji materiału.");
        var corrected = await store.CorrectedReadingAsync(offerId, materialId, version, cancellationToken);
        // The corrected reading is returned when present, together with a flag saying so.
        return (material, v, corrected ?? await store.ReadingAsync(offerId, materialId, version, cancellationToken), corrected is not null);
    }

    /// <summary>Saves the user's corrected reading of one version (an empty list removes it) and
    /// queues its analysis. Unchanged lines keep their boxes and confidence; new lines have none.</summary>
    public async Task<SourceJob> CorrectReadingAsync(
        string offerId, string materialId, int version,
        IReadOnlyList<(int Page, string Text)> pages, CancellationToken cancellationToken)
    {
        var material = Material((await offers.GetAsync(offerId, cancellationToken)).Document, materialId);
        if (material.Version(version) is null) throw new EntityNotFoundException("Nie znaleziono wersji materiału.");
        // An empty page list deletes the correction; the material is still queued again below.
        if (pages.Count == 0) store.DeleteCorrectedReading(offerId, materialId, version);
        else
        {
            // A correction needs an extracted reading to start from.
            var original = await store.ReadingAsync(offerId, materialId, version, cancellationToken)
                ?? throw Invalid(nameof(pages), "Materiał nie został jeszcze odczytany.");
            var validation = new ValidationErrors();
            // The total corrected text may not exceed 2,000,000 characters, and every page number
            // must exist in the reading.
            validation.AddIf(pages.Sum(p => p.Text.Length) > 2_000_000, nameof(pages), "Poprawiony tekst jest zbyt długi.");
            validation.AddIf(pages.Any(p => original.Text.Pages.All(op => op.Number != p.Page)), nameof(pages), "Nieznany numer strony.");
            validation.ThrowIfAny();
            // Pages not in the input keep their original content, because the default tuple has
            // null text.
            var correctedPages = original.Text.Pages.Select(page =>
            {
                var replacement = pages.FirstOrDefault(p => p.Page == page.Number);
                if (replacement.Text is null) return page;
                // Lines are trimmed and blank lines dropped.
                var edited = replacement.Text.ReplaceLineEndings("\n").Split('\n').Select(line => line.Trim())
                    .Where(line => line.Length > 0).ToList();
                // Kept lines keep their coordinates; added lines have none, so their words carry no box.
                var byText = page.Lines.GroupBy(l => l.Text).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
                return page with
                {
                    Lines = [.. edited.Select(line => byText.TryGetValue(line, out var kept) ? kept : new TextLine(line, null, null))],
                    Source = page.Source == PageSource.Unread && edited.Count > 0 ? PageSource.Text : page.Source,
                    // A corrected OCR page is raised to the doubtful-page threshold, so the page check passes.
                    Confidence = page.Source == PageSource.Ocr && edited.Count > 0 ? Math.Max(page.Confidence ?? 0, DocumentText.WeakPageConfidence) : page.Confidence
                };
            }).ToList();
            // Saved with the "user" extractor tag and the original warnings and OCR flag.
            await store.SaveCorrectedReadingAsync(offerId, materialId, version,
                new StoredReading("user", original.OcrAvailable, new DocumentText(correctedPages, original.Text.Warnings), clock.GetUtcNow().UtcDateTime),
                cancellationToken);
        }
        await CancelRunningAsync(offerId, materialId, cancellationToken);
        // The material is analysed again, so a correction or its removal takes effect.
        return await queue.EnqueueAsync(offerId, materialId, version, cancellationToken, false, true, 1);
    }

    public string OriginalPath(string offerId, SourceVersion version) => store.OriginalPath(offerId, version);
    public string PreviewPath(string offerId, string materialId, int version) => store.PreviewPath(offerId, materialId, version);

    /// <summary>
    /// Unknown ids throw EntityNotFoundException.
    /// </summary>
    private static SourceMaterial Material(OfferDocument offer, string materialId)
        => offer.Metadata.References.FirstOrDefault(m => m.Id == materialId) ?? throw new EntityNotFoundException("Nie znaleziono materiału źródłowego.");

    private DateTime Now()
    {
        var now = clock.GetUtcNow().UtcDateTime;
        // Truncates to whole seconds. Example: 12:00:00.750 becomes 12:00:00.
        return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
    }

    /// <summary>
    /// Builds a validation exception for one field and one message; callers throw it.
    /// </summary>
    private static DomainValidationException Invalid(string field, string message)
        => new(new Dictionary<string, string[]> { [field] = [message] });

    /// <summary>Captures an https page server-side after the URL guard allows it. Fewer than 20
    /// characters of text means the page needs a login and it is not added.</summary>
    private async Task<WebCapture> CaptureAsync(Uri uri, CancellationToken cancellationToken)
    {
        // Without a registered capture service, links are unavailable; the URL guard must allow
        // the address before any request is made.
        var capture = services.GetService<IWebPageCapture>() ?? throw new LinksUnavailableException();
        if (!await services.GetRequiredService<UrlGuard>().IsAllowedAsync(uri, cancellationToken))
            throw WebCaptureException.For(WebCaptureFailure.Blocked);
        var result = await capture.CaptureAsync(uri, cancellationToken);
        // Fewer than 20 characters of text across all blocks is reported as a page that needs a
        // login.
        if (result.Blocks.Sum(b => b.Text.Length) < 20) throw WebCaptureException.For(WebCaptureFailure.LoginRequired);
        return result;
    }

    /// <summary>Keeps letters (diacritics included), digits, '-', '.' and '_', replaces everything else
    /// with '_' and limits the stem to 100 characters.</summary>
    public static string SafeFileName(string name)
    {
        // Backslashes become slashes, so directory parts are stripped on any platform. Example:
        // "C:\docs\Oferta 2.PDF" becomes "Oferta_2.pdf".
        var trimmed = Path.GetFileName(name.Replace('\\', '/'));
        // Leading and trailing dots are trimmed after the character replacement.
        var clean = new string(trimmed.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray()).Trim('.');
        var extension = Path.GetExtension(clean).ToLowerInvariant();
        var stem = Path.GetFileNameWithoutExtension(clean);
        // An empty stem becomes "material"; the extension is lowercased and not shortened.
        stem = stem.Length == 0 ? "material" : stem[..Math.Min(stem.Length, 100)];
        return stem + extension;
    }
}
