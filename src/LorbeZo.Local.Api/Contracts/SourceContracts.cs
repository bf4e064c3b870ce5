/*
 * Immutable positional records carry request and response data for source and requirement
 * decisions, source exclusion and change preview, alongside two enums of placement and status
 * values.
 */
using LorbeZo.Local.Core.Sources;

namespace LorbeZo.Local.Api.Contracts;

public sealed record RequirementDecisionRequest(RequirementStatus Status, string BlockId);

public sealed record UndoSourceDecisionsRequest(IReadOnlyList<string> ProposalIds);

public sealed record RequirementDecisionsRequest(IReadOnlyList<string> RequirementIds, RequirementStatus Status);

public sealed record UndoRequirementDecisionsRequest(IReadOnlyList<string> RequirementIds);

/// <summary>
/// One Excluded flag is applied to every id listed in MaterialIds, so a single request cannot mix
/// excluded and included materials.
/// </summary>
public sealed record ExcludeSourcesRequest(
    OfferVersionDto Expected,
    string OperationId,
    IReadOnlyList<string> MaterialIds,
    bool Excluded);

public sealed record SourcePreviewRequest(IReadOnlyList<string> ProposalIds);

public sealed record SourcePreviewChangeDto(
    string ProposalId,
    string Label,
    string Value,
    SourcePreviewPlace Place,
    string Where,
    bool InDocument);

/// <summary>
/// Record equality compares the list properties by reference, not by contents, so two previews
/// holding equal items in distinct lists are unequal.
/// </summary>
public sealed record SourcePreviewDto(
    OfferVersionDto OfferVersion,
    string Html,
    IReadOnlyList<SourcePreviewChangeDto> Changes,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Members take numeric values in declaration order, Line being 0 and Unchanged 4, so reordering
/// them changes stored or serialized numbers.
/// </summary>
public enum SourcePreviewPlace
{
    Line,
    Section,
    Payment,
    Internal,
    Unchanged
}

/// <summary>
/// An unset SourceStatus defaults to Queued, whose value is 0.
/// </summary>
public enum SourceStatus
{
    Queued,
    Reading,
    Review,
    Analyzing,
    Ready,
    Failed,
    Canceled,
    Excluded,
    Waiting
}
