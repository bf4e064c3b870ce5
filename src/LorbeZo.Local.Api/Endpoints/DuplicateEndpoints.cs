/*
 * Maps HTTP endpoints under /api/products for finding likely duplicate products, recording or
 * undoing a decision on a pair, and merging two products or undoing a merge. Each handler takes a
 * request body or route value, makes one call to DuplicateService, and converts the service result
 * into response DTOs. The handlers keep no state of their own.
 */
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Infrastructure.Catalog;

namespace LorbeZo.Local.Api.Endpoints;

/// <summary>Merge parameters; Fields is an optional per-field map of which side to keep.</summary>
public sealed record MergeProductsRequest(
    string TargetId,
    string SourceId,
    int TargetVersion,
    int SourceVersion,
    IReadOnlyDictionary<string, MergeSide>? Fields);

/// <summary>Result of a merge; AliasCodes lists codes aliased onto the target.</summary>
public sealed record MergeResultDto(
    string MergeId,
    ProductDto Target,
    string SourceId,
    IReadOnlyList<string> AliasCodes);

/// <summary>Duplicate-history entry.</summary>
public sealed record DuplicateHistoryEntryDto(
    DuplicateHistoryKind Kind,
    string Id,
    string AId,
    string BId,
    string AName,
    string BName,
    DateTime CreatedAt,
    DateTime? UndoneAt);

internal static class DuplicateEndpoints
{
    /// <summary>
    /// Extension method on WebApplication. It must run while routes are being registered. Every
    /// route below shares the "Catalog duplicates" tag through the group.
    /// </summary>
    public static void MapDuplicateEndpoints(this WebApplication app)
    {
        var duplicateGroup = app.MapGroup("/api/products").WithTags("Catalog duplicates");

        duplicateGroup.MapGet("/duplicates", async (DuplicateService duplicates, CancellationToken ct) =>
        {
            // The scan is flattened into a DTO. Each pair's A and B products go through ToDto, and
            // the pair's other values are copied as they are.
            var scan = await duplicates.FindAsync(ct);
            return new DuplicateScanDto(
                scan.ScannedAt,
                scan.ProductCount,
                scan.Pairs.Select(p => new DuplicatePairDto(
                    p.Key, p.A.ToDto(), p.B.ToDto(), p.Similarity,
                    p.Verdict, p.Reasons, p.Note, p.CanMerge)).ToList());
        })
        .WithName("listDuplicates");

        duplicateGroup.MapGet("/duplicates/history", async (DuplicateService duplicates, CancellationToken ct) =>
        {
            // Passes 20 as the history size. The service decides which entries that covers.
            var history = await duplicates.HistoryAsync(20, ct);
            return history.Select(e => new DuplicateHistoryEntryDto(
                e.Kind, e.Id, e.AId, e.BId, e.AName, e.BName, e.CreatedAt, e.UndoneAt)).ToList();
        })
        .WithName("listDuplicateHistory");

        duplicateGroup.MapPost("/duplicates/decisions", async (
            DuplicateDecisionRequest request, DuplicateService duplicates, CancellationToken ct) =>
        {
            // Nothing is returned from the service call. When it completes, the handler answers
            // 204 with an empty body.
            await duplicates.DecideAsync(request.AId, request.BId, request.Decision, ct);
            return Results.NoContent();
        })
        .WithName("decideDuplicate")
        .Produces(StatusCodes.Status204NoContent);

        duplicateGroup.MapPost("/duplicates/decisions/undo", async (
            DuplicatePairRequest request, DuplicateService duplicates, CancellationToken ct) =>
        {
            await duplicates.UndoDecisionAsync(request.AId, request.BId, ct);
            return Results.NoContent();
        })
        .WithName("undoDuplicateDecision")
        .Produces(StatusCodes.Status204NoContent);

        duplicateGroup.MapPost("/merges", async (
            MergeProductsRequest request, DuplicateService duplicates, CancellationToken ct) =>
        {
            // A missing Fields map becomes an empty dictionary, so MergeRequest never receives
            // null. Both versions are passed through unchanged to the service.
            var result = await duplicates.MergeAsync(new MergeRequest(
                request.TargetId, request.SourceId,
                request.TargetVersion, request.SourceVersion,
                request.Fields ?? new Dictionary<string, MergeSide>()), ct);
            return new MergeResultDto(result.MergeId, result.Target.ToDto(), result.SourceId, result.AliasCodes);
        })
        .WithName("mergeProducts");

        // mergeId is bound from the route segment, not from a request body.
        duplicateGroup.MapPost("/merges/{mergeId}/undo", async (
            string mergeId, DuplicateService duplicates, CancellationToken ct) =>
        {
            var result = await duplicates.UndoMergeAsync(mergeId, ct);
            return result.ToDto();
        })
        .WithName("undoMerge");
    }
}
