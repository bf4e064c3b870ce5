/*
 * Runs one queued analysis job for a source material and keeps the job's state current.
 * ProcessAsync looks up the material version, gets its text from EnsureReadingAsync, and may stop
 * to ask for confirmation of the reading. It then calls EnsureAnalysisAsync, which reuses a cached
 * analysis when every key still matches. Otherwise it classifies lines with the local model, or
 * guesses them by rules if the model is unavailable or fails, then matches catalog products and
 * runs two optional model passes. Every model call goes through WithModelAsync, which retries
 * while the model is busy, up to ModelWait.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Api.Endpoints;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Documents;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Sources;
using LorbeZo.Local.Core.Units;
using LorbeZo.Local.Infrastructure.Ai;
using LorbeZo.Local.Infrastructure.Sources;

namespace LorbeZo.Local.Api.Sources;

internal sealed partial class SourceService
{
    /// <summary>Reads and analyzes one material: the reading (OCR where needed), a confirmation stop
    /// for a doubtful reading, then the analysis with the local AI and catalog matches.</summary>
    public async Task ProcessAsync(SourceJob job, CancellationToken cancellationToken)
    {
        // Records which phase is running, so the failure handlers can store the failed stage and
        // choose the user message. It switches to Analyzing only after the reading has been
        // accepted.
        var stage = SourceJobState.Reading;
        try
        {
            StoredOffer stored;
            // A missing offer ends the job as Failed right here, with its own message, before the
            // generic handlers are reached.
            try { stored = await offers.GetAsync(job.OfferId, cancellationToken); }
            catch (OfferNotFoundException) { await SetStateAsync(job, SourceJobState.Failed, null, "Oferta nie istnieje.", cancellationToken); return; }
            // The material may have been removed from the offer after the job was queued, so the
            // lookup can return null.
            var material = stored.Document.Metadata.References.FirstOrDefault(m => m.Id == job.MaterialId);
            var version = material?.Version(job.Version);
            // A removed or excluded material ends the job as Cancelled rather than Failed; the
            // reason goes into the detail and the error stays null.
            if (material is null || version is null || material.Excluded)
            {
                await SetStateAsync(job, SourceJobState.Cancelled, material?.Excluded == true ? "Materiał wyłączony z kontekstu" : "Materiału nie ma już w ofercie", null, cancellationToken);
                return;
            }

            // Reading: a corrected reading always wins; otherwise a validated cached
            // reading is reused. Only OCR readings can be doubtful.
            if (!await SetStateAsync(job, SourceJobState.Reading, ReadingLabel(material.Format), null, cancellationToken)) return;
            // A false result means the job's state no longer accepts updates, for example because
            // it was cancelled, so the run stops without reading.
            var reading = await EnsureReadingAsync(job, material, version, cancellationToken);
            // EnsureReadingAsync returns a corrected reading without saying where the text came
            // from, so a correction is queried again here; a corrected text is never held back as
            // doubtful.
            var correctionApplied = await store.CorrectedReadingAsync(job.OfferId, material.Id, version.Number, cancellationToken) is not null;
            // A job flagged to accept the reading, or a corrected reading, skips the doubt check.
            // Otherwise Doubtful decides whether the job parks in NeedsConfirmation.
            if (!job.AcceptReading && !correctionApplied && Doubtful(reading.Text))
            {
                await SetStateAsync(job, SourceJobState.NeedsConfirmation, "Niepewny odczyt — popraw tekst albo przeanalizuj go tak, jak jest", null, cancellationToken);
                return; // the job waits for confirmation
            }

            // Analysis; reuse a validated analysis unless forced.
            stage = SourceJobState.Analyzing;
            // The state change is checked again, because the job may have been cancelled while the
            // text was being read.
            if (!await SetStateAsync(job, SourceJobState.Analyzing, "Analiza", null, cancellationToken)) return;
            await EnsureAnalysisAsync(job, stored.Document, material, version, reading, cancellationToken);
            // Done is set only after EnsureAnalysisAsync has saved the analysis.
            await SetStateAsync(job, SourceJobState.Done, null, null, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (DomainValidationException failure)
        {
            // Validation failures carry messages meant for the user, so they are stored as the job
            // error. CancellationToken.None lets the Failed state be written whatever the job
            // token's state.
            await SetStateAsync(job, SourceJobState.Failed, null, failure.Message, CancellationToken.None, failedStage: stage);
        }
        catch (ModelWaitException failure)
        {
            // A busy-model timeout is recorded as a failure of the current stage; its fixed
            // message asks the user to retry.
            await SetStateAsync(job, SourceJobState.Failed, null, failure.Message, CancellationToken.None, failedStage: stage);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            // Also reached by an OperationCanceledException that this job's token did not request.
            // OutOfMemoryException passes through uncaught. The details go to the log, and the
            // user sees a message chosen by stage.
            log.LogError(failure, "Source material {MaterialId} of {OfferId} failed", job.MaterialId, job.OfferId);
            await SetStateAsync(job, SourceJobState.Failed, null,
                stage == SourceJobState.Reading ? "Nie udało się odczytać materiału." : "Analiza materiału nie powiodła się — spróbuj ponownie.",
                CancellationToken.None, failedStage: stage);
        }
    }

    /// <summary>
    /// The label shown while reading mentions OCR for PDFs and images, the formats that may need
    /// it.
    /// </summary>
    private static string ReadingLabel(SourceFormat format) => format switch
    {
        SourceFormat.Pdf => "Odczytywanie (skany: OCR)",
        SourceFormat.Image => "Rozpoznawanie pisma (OCR)",
        _ => "Odczytywanie"
    };

    /// <summary>Returns the reading of one version: the user's correction, a valid cached reading,
    /// a frozen web capture, an imported legacy text, or a fresh extraction.</summary>
    private async Task<StoredReading> EnsureReadingAsync(
        SourceJob job, SourceMaterial material, SourceVersion version, CancellationToken cancellationToken)
    {
        // The user's corrected reading is authoritative.
        if (await store.CorrectedReadingAsync(job.OfferId, material.Id, version.Number, cancellationToken) is { } corrected) return corrected;
        // The cached reading is loaded once and serves the web branch, the next-batch merge and
        // the reuse check below.
        var cached = await store.ReadingAsync(job.OfferId, material.Id, version.Number, cancellationToken);
        // Web materials are not OCR'd — the frozen text is the reading.
        if (material.Kind == SourceKind.Web)
        {
            // A web material reuses any cached reading, with none of the extractor or OCR checks
            // applied to files.
            if (cached is not null) return cached;
            // Without the frozen capture there is nothing to read; the validation error makes
            // ProcessAsync fail the job at the Reading stage.
            var capture = await store.WebCaptureAsync(job.OfferId, version, cancellationToken)
                ?? throw Invalid("file", "Zapis strony jest niedostępny.");
            // A web reading is built from the frozen capture and stored with the OCR flag false,
            // because no OCR took part.
            var web = new StoredReading("m19-1", false, WebText.ToDocument(capture), clock.GetUtcNow().UtcDateTime);
            await store.SaveReadingAsync(job.OfferId, material.Id, version.Number, web, cancellationToken);
            return web;
        }
        var path = store.OriginalPath(job.OfferId, version);
        // The file is hashed on every run and must match the hash recorded for the version, so a
        // missing file or one changed outside the app fails the reading.
        if (!File.Exists(path) || await SourceStore.Sha256Async(path, cancellationToken) != version.Sha256)
            throw Invalid("file", "Plik materiału jest niedostępny albo został zmieniony poza aplikacją.");
        // Whether OCR is available now is stored with each new reading, so a later run can tell
        // whether a reading was made without OCR.
        var ocr = extractor.OcrAvailable;
        // A job starting past page 1 reads the next batch of pages and merges it into the cached reading.
        if (job.OcrFrom > 1 && cached is not null)
        {
            // Only the pages from OcrFrom on are extracted, then merged into the cached text.
            // Without a cached reading, the job falls through to the normal path.
            var more = await extractor.ExtractAsync(path, cancellationToken, job.OcrFrom);
            var continued = new StoredReading("m19-1", ocr, cached.Text.MergeBatch(more), clock.GetUtcNow().UtcDateTime);
            await store.SaveReadingAsync(job.OfferId, material.Id, version.Number, continued, cancellationToken);
            return continued;
        }
        // A cached reading is reused when it carries the current extractor tag and any of three
        // holds: it was made with OCR, OCR is still unavailable, or it has no scanned pages.
        // Example: cached with OCR off and scans present, OCR now on, so the file is extracted
        // again.
        if (cached is not null && cached.Extractor == "m19-1" &&
            (cached.OcrAvailable || !ocr || !cached.Text.HasScans))
            return cached;
        // Legacy text is consulted only when nothing is cached.
        var legacy = cached is null ? await SourceStore.LoadAsync<DocumentText>(store.LegacyTextPath(job.OfferId, version), cancellationToken) : null;
        // Legacy text is imported when nothing in it would improve with OCR: it has no scans,
        // every page was read, or OCR is unavailable anyway. Otherwise the file is extracted again
        // so OCR can fill the unread pages.
        if (legacy is not null && (!legacy.HasScans || legacy.Pages.All(p => p.Source != PageSource.Unread) || !ocr))
        {
            var imported = new StoredReading("m19-1", ocr, legacy, clock.GetUtcNow().UtcDateTime);
            await store.SaveReadingAsync(job.OfferId, material.Id, version.Number, imported, cancellationToken);
            return imported;
        }
        // A full extraction is the last resort; it is cached so the next run can reuse it.
        var doc = await extractor.ExtractAsync(path, cancellationToken);
        var reading = new StoredReading("m19-1", ocr, doc, clock.GetUtcNow().UtcDateTime);
        await store.SaveReadingAsync(job.OfferId, material.Id, version.Number, reading, cancellationToken);
        return reading;
    }

    /// <summary>False only when the local engine reports itself unavailable.</summary>
    public bool AiAvailable => services.GetRequiredService<ILocalModelClient>() is not LocalAiEngine { IsAvailable: false };

    /// <summary>
    /// Returns a saved analysis for the given reading: the cached one when still valid, otherwise a
    /// new one built from the reading and stored.
    /// </summary>
    private async Task<SourceAnalysis> EnsureAnalysisAsync(
        SourceJob job, OfferDocument offer, SourceMaterial material, SourceVersion version,
        StoredReading reading, CancellationToken cancellationToken)
    {
        var offerId = job.OfferId;
        // The hash ties an analysis to the exact reading text, so a correction or a merged page
        // batch makes the cached analysis stale.
        var readingHash = SourceStore.ReadingHash(reading.Text);
        // Model availability is read once; it decides both cache reuse and whether the model is
        // called.
        var model = AiAvailable;
        // Reuse requires all of these: no force flag, no legacy items, the same file hash, reading
        // hash and prompt version. A rule-based analysis is reused only while the model is
        // unavailable, so it is redone once the model is back.
        if (await store.AnalysisAsync(offerId, material.Id, version.Number, cancellationToken) is { } cached
            && !job.Force && cached.LegacyItems is null && cached.Sha256 == version.Sha256
            && cached.ReadingHash == readingHash && cached.PromptVersion == AiOperations.SourcePromptVersion
            && (cached.ByModel || !model))
            return cached;

        var text = reading.Text;
        var lines = SourceReader.Lines(text);
        var totalLines = SourceReader.CountLines(text);
        // Roles stay null when there are no lines, no model, or the model call failed; null
        // selects the rule-based guess and disables both later model passes.
        IReadOnlyList<LineRole>? roles = null;
        // A model failure is reported and the run continues with the deterministic reading —
        // except a busy local model, which is waited on.
        var warnings = new List<string>();
        if (lines.Count > 0 && model)
        {
            try
            {
                // The progress callback starts detail updates without awaiting them, under
                // CancellationToken.None. Example: Done 0 of Total 4 shows part 1 of 4; Math.Min
                // keeps Done equal to Total at part 4, not 5.
                roles = await WithModelAsync(job, ops => ops.ClassifySourceLinesAsync(
                    lines.Select(l => l.Text).ToList(), cancellationToken,
                    // Per-chunk progress: a large material is classified in many model calls.
                    new Progress<(int Done, int Total)>(p => _ = SetDetailAsync(job,
                        p.Total > 1 ? $"Analiza: część {Math.Min(p.Done + 1, p.Total)} z {p.Total}" : "Analiza",
                        CancellationToken.None))), cancellationToken);
            }
            // Cancellation and a busy-model timeout are not failures to degrade around.
            catch (Exception failure) when (failure is not OperationCanceledException and not ModelWaitException)
            {
                log.LogWarning(failure, "Source analysis failed for {MaterialId}", material.Id);
                // The failure is logged and turned into a warning saved with the analysis, and the
                // run continues on the rule-based roles.
                warnings.Add($"Analiza AI nie powiodła się: {AiOfferEndpoints.MessageOf(failure)} Propozycje odczytaliśmy regułami.");
            }
        }
        // Sections, requests and requirements all depend on the roles, so the reading is
        // folded once the AI roles are known.
        var read = SourceReader.Read(lines, roles ?? SourceReader.Guess(lines), roles is not null, totalLines);

        // One catalog search per breakdown row name; a match needs at least half of the name in common.
        var tableMatches = new Dictionary<string, CatalogMatch?>(StringComparer.Ordinal);
        // Each distinct row name is searched once, taking up to five catalog hits.
        foreach (var name in ReferenceChecklistBuilder.TableRows(text).Select(r => r.Name).Distinct(StringComparer.Ordinal))
        {
            var candidates = await catalog.SearchAsync(name, 5, cancellationToken);
            // A hit counts only with a name overlap of at least 0.5, and the highest score wins.
            // When none qualifies, the default tuple has a null product, so the name is recorded
            // with a null match.
            var best = candidates.Select(h => (h.Product, Score: ReferenceChecklistBuilder.NameOverlap(name, h.Product.Name)))
                .Where(x => x.Score >= 0.5).OrderByDescending(x => x.Score).FirstOrDefault();
            tableMatches[name] = best.Product is null ? null : new CatalogMatch(best.Product.Id, best.Product.Name, best.Product.Unit);
        }

        // Up to three catalog matches per scope item.
        var scopeMatches = new Dictionary<string, List<CatalogMatch>>(StringComparer.Ordinal);
        // Memoized by scope text, so a request part that repeats a stage item is not searched
        // again.
        async Task MatchScopeAsync(string scope)
        {
            if (scopeMatches.ContainsKey(scope)) return;
            var candidates = await catalog.SearchAnyWordAsync(scope, 10, cancellationToken);
            // Up to ten any-word hits are narrowed by NameMatch.Best to at most three matches.
            scopeMatches[scope] = [.. NameMatch.Best(scope, candidates.Select(h => h.Product), p => p.Name, 3).Select(p => new CatalogMatch(p.Id, p.Name, p.Unit))];
        }
        foreach (var scope in read.Scope.Stages.SelectMany(s => s.Items).Select(i => i.Text).Distinct(StringComparer.Ordinal).ToList())
            await MatchScopeAsync(scope);

        // Request clauses: a separate AI pass that splits customer agreements into scope items and
        // deadlines. A failure leaves the clauses as they are.
        IReadOnlyList<RequestPart> parts = [];
        // The request pass runs only when the roles came from the model and some requests were
        // found.
        if (roles is not null && read.Requests.Count > 0)
        {
            try
            {
                await SetDetailAsync(job, "Analiza: ustalenia klienta", cancellationToken);
                parts = await WithModelAsync(job,
                    ops => ops.ExtractRequestPartsAsync(read.Requests.Select(r => r.Text).ToList(), cancellationToken), cancellationToken);
            }
            catch (Exception failure) when (failure is not OperationCanceledException and not ModelWaitException)
            {
                log.LogWarning(failure, "Request parts failed for {MaterialId}", material.Id);
                warnings.Add("Nie udało się rozdzielić ustaleń klienta na zakres i terminy — sprawdź je w treści ustaleń.");
            }
        }
        // Scope parts from the request pass get catalog matches in the same dictionary as the
        // stage items.
        foreach (var part in parts.Where(p => p.Kind == RequestPartKind.Scope))
            await MatchScopeAsync(part.Name);

        // Requirements: the AI only classifies against similar offer text, locally;
        // the reference to the offer is deterministic and best-effort.
        IReadOnlyList<RequirementAiCheck> assessments = [];
        if (roles is not null && read.Requirements.Count > 0)
        {
            try
            {
                await SetDetailAsync(job, "Analiza: wymagania", cancellationToken);
                // Each requirement is paired by index with its best offer block, or with null when
                // the offer text gives no match.
                var targets = read.Requirements.Select(r => OfferTextIndex.Best(r.Text, offer)).Select(
                    match => match is null ? null : offer.Blocks.First(b => b.Id == match.BlockId)).ToList();
                // A requirement without a matched block is sent with an empty excerpt.
                var checks = read.Requirements.Select((r, i) => new RequirementCheck(r.Text,
                    targets[i] is { } block ? OfferTextIndex.Excerpt(block) : "")).ToList();
                var results = await WithModelAsync(job, ops => ops.AssessRequirementsAsync(checks, cancellationToken), cancellationToken);
                // Model results are paired with requirements by position. Each assessment keeps
                // the matched block id and that block's hash at assessment time.
                assessments = results.Select((a, i) => new RequirementAiCheck(i, a, targets[i]?.Id, targets[i] is { } block ? OfferTextIndex.BlockHash(block) : null)).ToList();
            }
            catch (Exception failure) when (failure is not OperationCanceledException and not ModelWaitException)
            {
                log.LogWarning(failure, "Requirement assessment failed for {MaterialId}", material.Id);
                warnings.Add("Nie udało się ocenić wymagań lokalnym AI — oceń je samodzielnie.");
            }
        }

        // ByModel records whether roles came from the model; the cache check relies on it to redo
        // rule-based results later.
        var analysis = new SourceAnalysis
        {
            MaterialId = material.Id, Version = version.Number, Sha256 = version.Sha256,
            ReadingHash = readingHash, PromptVersion = AiOperations.SourcePromptVersion, ByModel = roles is not null,
            CreatedAt = clock.GetUtcNow().UtcDateTime,
            Scope = read.Scope, TableMatches = tableMatches, ScopeMatches = scopeMatches, Requests = read.Requests,
            RequestParts = parts, Requirements = read.Requirements, Assessments = assessments, Warnings = warnings,
            AnalyzedLines = read.AnalyzedLines, TotalLines = read.TotalLines
        };
        await store.SaveAnalysisAsync(offerId, analysis, cancellationToken);
        return analysis;
    }

    /// <summary>Runs a model call, reporting a busy local model while waiting for its turn and
    /// giving up with a friendly message after <see cref="ModelWait"/>.</summary>
    private async Task<T> WithModelAsync<T>(SourceJob job, Func<AiOperations, Task<T>> call, CancellationToken cancellationToken)
    {
        // The wait is measured from the first attempt, not per retry, so the 3-second polling
        // gives up once ModelWait has passed since the start.
        var started = clock.GetUtcNow();
        var ops = services.GetRequiredService<AiOperations>();
        while (true)
        {
            // Only ModelBusyException is retried; any other exception reaches the caller.
            try { return await call(ops); }
            catch (ModelBusyException)
            {
                // Once ModelWait (30 minutes) has elapsed, the caller gets ModelWaitException.
                // EnsureAnalysisAsync lets it through and ProcessAsync records it as a failure.
                if (clock.GetUtcNow() - started > ModelWait)
                    throw new ModelWaitException();
                await SetDetailAsync(job, "Czeka na lokalne AI — trwa inne generowanie", cancellationToken);
                await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
            }
        }
    }

    /// <summary>
    /// Carries a fixed user message; the filters in EnsureAnalysisAsync let it pass so that
    /// ProcessAsync fails the job instead of downgrading to rules.
    /// </summary>
    private sealed class ModelWaitException()
        : Exception("Lokalne AI było zajęte zbyt długo — ponów analizę.");
}
