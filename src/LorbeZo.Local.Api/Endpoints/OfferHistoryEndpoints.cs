/*
 * Maps the revision-history routes of one offer: listing its revisions, reading one, rendering it
 * as HTML, comparing it with the current offer and restoring it. Every read route first loads the
 * current offer through OfferService, so an unknown offer fails before any revision is read. Past
 * documents come from OfferHistoryService and are wrapped as StoredOffer, so OfferDetailBuilder
 * can build them the same way as the live offer.
 */
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Api.Offers;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Infrastructure.Data;
using LorbeZo.Local.Infrastructure.Documents;
using LorbeZo.Local.Infrastructure.Rendering;
using LorbeZo.Local.Infrastructure.Sources;
using LorbeZo.Local.Infrastructure.Storage;

namespace LorbeZo.Local.Api.Endpoints;

internal static class OfferHistoryEndpoints
{
    public static void MapOfferHistoryEndpoints(this WebApplication app)
    {
        var revisions = app.MapGroup("/api/offers/{offerId}/revisions").WithTags("Offer history");
        // The current revision is skipped in the loop and added once from the live offer, flagged
        // as current. A past revision that fails with a format, IO or not-found error is still
        // listed, marked unreadable with a message, so one bad file does not fail the whole list.
        // The result is sorted newest revision first.
        revisions.MapGet("", async (string offerId, OfferService service, IOfferRepository repository, OfferHistoryService versions, CancellationToken ct) => { var current = await service.GetAsync(offerId, ct); var rows = await repository.GetRevisionsAsync(offerId, ct); var result = new List<OfferRevisionDto>(); foreach (var entry in rows.Where(e => e.Revision != current.Version.Revision)) { try { var doc = await versions.RevisionAsync(offerId, entry.Revision, ct); result.Add(new(entry.Revision, doc.Metadata.UpdatedAt, false, true, doc.Metadata.RestoredFromRevision, null)); } catch (Exception ex) when (ex is OfferFormatException or IOException or EntityNotFoundException) { result.Add(new(entry.Revision, null, false, false, null, "Nie można odczytać tej wersji.")); } } result.Add(new(current.Version.Revision, current.Document.Metadata.UpdatedAt, true, true, current.Document.Metadata.RestoredFromRevision, null)); return result.OrderByDescending(r => r.Revision).ToList(); }).WithName("listOfferRevisions");
        // Besides the detail, the response carries the brand fallback flag from
        // HistoricalBrandAsync and whether the revision's referenced source files still exist
        // unchanged.
        revisions.MapGet("/{revision:int}", async (string offerId, int revision, OfferService service, OfferHistoryService versions, OfferDetailBuilder detail, OfferRenderService rendering, SourceStore sources, CancellationToken ct) => { await service.GetAsync(offerId, ct); var doc = await versions.RevisionAsync(offerId, revision, ct); var dto = await detail.BuildAsync(Stored(doc), ct, true); var (_, fallback) = await rendering.HistoricalBrandAsync(doc.Metadata, ct); return new OfferHistoryDetailDto(dto, fallback, await ReferenceExistsAsync(sources, doc, ct)); }).WithName("getOfferRevision");
        revisions.MapGet("/{revision:int}/preview/html", async (string offerId, int revision, OfferService service, OfferHistoryService versions, OfferRenderService rendering, CancellationToken ct) => { await service.GetAsync(offerId, ct); return Results.Content(await rendering.RenderHistoricalAsync(await versions.RevisionAsync(offerId, revision, ct), ct), "text/html; charset=utf-8"); }).WithName("getOfferRevisionHtml").Produces<string>(StatusCodes.Status200OK, "text/html");
        // Both sides are built into details, and each reference id is mapped to its current
        // SHA-256, so the comparison can report changed sources as well as changed fields.
        revisions.MapGet("/{revision:int}/comparison", async (string offerId, int revision, OfferService service, OfferHistoryService versions, OfferDetailBuilder detail, CancellationToken ct) => { var current = await service.GetAsync(offerId, ct); var old = await versions.RevisionAsync(offerId, revision, ct); return OfferHistoryComparison.Build(revision, await detail.BuildAsync(Stored(old), ct, true), await detail.BuildAsync(current, ct, true), old.Metadata.References.ToDictionary(r => r.Id, r => r.Current.Sha256), current.Document.Metadata.References.ToDictionary(r => r.Id, r => r.Current.Sha256)); }).WithName("compareOfferRevision");
        // The operation id must be non-blank and at most 128 characters, or a validation error
        // keyed "operationId" is thrown. The client's expected revision and content hash go to
        // RestoreAsync, and the restored offer is returned as a detail.
        revisions.MapPost("/{revision:int}/restore", async (string offerId, int revision, RestoreOfferRevisionRequest request, OfferHistoryService versions, OfferDetailBuilder detail, CancellationToken ct) => { if (string.IsNullOrWhiteSpace(request.OperationId) || request.OperationId.Length > 128) throw new DomainValidationException(new Dictionary<string, string[]> { ["operationId"] = ["Brak poprawnego identyfikatora operacji."] }); return await detail.BuildAsync(await versions.RestoreAsync(offerId, revision, new OfferVersion(request.Expected.Revision, request.Expected.ContentHash), request.OperationId, ct), ct, false); }).WithName("restoreOfferRevision");
    }

    /// <summary>
    /// The version hash is computed from the document serialized again to markdown, not read from
    /// storage.
    /// </summary>
    private static StoredOffer Stored(OfferDocument doc) => new(doc, new(doc.Metadata.Revision, AtomicFile.Sha256(OfferMarkdownSerializer.Serialize(doc))));
    /// <summary>
    /// Checks every current reference in order and returns false at the first file that is missing
    /// or whose hash differs, compared case-insensitively. IO, access and invalid-operation errors
    /// also count as false.
    /// </summary>
    private static async Task<bool> ReferenceExistsAsync(SourceStore sources, OfferDocument doc, CancellationToken ct)
    {
        foreach (var version in doc.Metadata.References.Select(r => r.Current))
        {
            try { var path = sources.OriginalPath(doc.Metadata.Id, version); if (!File.Exists(path) || !string.Equals(await SourceStore.Sha256Async(path, ct), version.Sha256, StringComparison.OrdinalIgnoreCase)) return false; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { return false; }
        }
        // Also reached when the revision has no references at all.
        return true;
    }
}
