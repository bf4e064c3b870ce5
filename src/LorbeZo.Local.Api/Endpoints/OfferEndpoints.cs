/*
 * Maps the /api/offers endpoints for listing, duplicating and archiving offers. Summaries come
 * from IOfferIndex and are returned as DTOs. The duplicate and archive handlers call OfferService
 * first, then read the affected offer's summary back through FindSummaryAsync.
 */
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Clients;
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Api.Endpoints;

internal static class OfferEndpoints
{
    public static void MapOfferEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/offers").WithTags("Offers");

        group.MapGet("", async (
            IOfferIndex index,
            string? q, string? status, string? offerType, string? clientId,
            int? changedWithinDays, int? year, bool? includeArchived,
            TimeProvider clock, CancellationToken ct) =>
        {
            // This unfiltered query supplies only the total count and latest UpdatedAt, so those
            // figures ignore the request's filters.
            var summaries = await index.QueryAsync(new OfferQuery(), ct);

            // changedWithinDays becomes a cutoff: 7 gives ChangedSince seven days before the
            // current UTC time.
            var filtered = await index.QueryAsync(new OfferQuery
            {
                Text = q, Status = DecimalInput.ParseEnum<OfferStatus>(status, nameof(status)),
                OfferType = DecimalInput.ParseEnum<OfferType>(offerType, nameof(offerType)), ClientId = clientId,
                IncludeArchived = includeArchived ?? false,
                ChangedSince = changedWithinDays is { } days ? clock.GetUtcNow().UtcDateTime.AddDays(-days) : null,
            }, ct);

            IReadOnlyList<OfferSummary> page = filtered;
            // Year is matched against UpdatedAt in memory, after the index has applied the other
            // filters.
            if (year is { } y) page = page.Where(o => o.UpdatedAt.Year == y).ToList();

            var items = page.Select(o => o.ToDto()).ToList();
            // The empty check keeps Max from throwing on an empty sequence.
            return new OfferListResponse(items, summaries.Count,
                summaries.Count == 0 ? null : summaries.Max(o => o.UpdatedAt));
        }).WithName("listOffers");

        group.MapPost("/{offerId}/duplicate", async (string offerId, OfferService service, IOfferIndex index, CancellationToken ct) =>
        {
            var copy = await service.DuplicateAsync(offerId, ct);
            var summary = await FindSummaryAsync(index, copy.Id, ct);
            return summary.ToDto();
        }).WithName("duplicateOffer");

        group.MapPost("/{offerId}/archive", async (string offerId, ArchiveRequest request, HttpRequest http,
            OfferService service, IOfferIndex index, CancellationToken ct) =>
        {
            // Re-read the current server version of the offer.
            var current = await service.GetAsync(offerId, ct);
            // The client's Idempotency-Key header is reused as the operation id, and a new id is
            // generated only when the header is absent.
            var operationId = http.Headers["Idempotency-Key"].FirstOrDefault() ?? Ids.Operation();
            await service.SetArchivedAsync(offerId, current.Version, operationId, request.Archived, ct);

            var summary = await FindSummaryAsync(index, offerId, ct);
            return summary.ToDto();
        }).WithName("archiveOffer");
    }

    private static async Task<OfferSummary> FindSummaryAsync(IOfferIndex index, string offerId, CancellationToken ct)
    {
        // Archived offers are included so that an offer that was just archived is still found, and
        // an id that is not in the index raises OfferNotFoundException.
        var all = await index.QueryAsync(new OfferQuery { IncludeArchived = true }, ct);
        return all.FirstOrDefault(o => o.Id == offerId) ?? throw new OfferNotFoundException(offerId);
    }
}
