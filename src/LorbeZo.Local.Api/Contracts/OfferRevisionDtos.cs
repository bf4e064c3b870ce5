/*
 * Records carry offer revision history between the API and its callers: revision listings, a past
 * offer's detail, per-field before/after changes compared with the current version, and restore or
 * status-change requests that name the version the caller expects plus an operation id.
 */
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Api.Contracts;

public sealed record OfferRevisionDto(
    int Revision,
    DateTime? SavedAt,
    bool Current,
    bool Available = true,
    int? RestoredFromRevision = null,
    string? Error = null);

public sealed record OfferHistoryDetailDto(OfferDetailDto Offer, bool BrandFallback, bool ReferenceAvailable);

/// <summary>
/// Diff is optional and defaults to null.
/// </summary>
public sealed record OfferHistoryChangeDto(
    string Group,
    string Key,
    string Label,
    string? Before,
    string? After,
    IReadOnlyList<LorbeZo.Local.Core.Ai.DiffSegment>? Diff = null);

public sealed record OfferHistoryComparisonDto(
    int Revision,
    OfferVersionDto CurrentVersion,
    IReadOnlyList<OfferHistoryChangeDto> Changes);

public sealed record RestoreOfferRevisionRequest(OfferVersionDto Expected, string OperationId);

public sealed record ChangeOfferStatusRequest(OfferVersionDto Expected, string OperationId, OfferStatus Status);
