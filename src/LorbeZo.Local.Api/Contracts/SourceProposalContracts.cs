/*
 * Immutable request and response records the API uses to list source proposals, record decisions
 * on them, and apply or undo those applications against an expected offer version.
 */
using LorbeZo.Local.Core.Documents;
using LorbeZo.Local.Core.Sources;

namespace LorbeZo.Local.Api.Contracts;

public sealed record SourceApplicationDto(string Id, DateTime CreatedAt, int Count, ApplicationState State, bool CanUndo, int? Revision);
public sealed record SourceProposalsDto(OfferVersionDto OfferVersion, IReadOnlyList<SourceProposalDto> Proposals, IReadOnlyList<SourceRequirementDto> Requirements, IReadOnlyList<SourceMaterialNotesDto> Materials, int Open, int ToApply, int Processing, IReadOnlyList<SourceApplicationDto> Applications);
/// <summary>
/// Name and Value default to null, so callers may omit them.
/// </summary>
public sealed record SourceDecisionRequest(ChecklistStatus Status, string Unit, string Quantity, string? Name = null, string? Value = null);
public sealed record SourceDecisionsRequest(IReadOnlyList<string> ProposalIds, ChecklistStatus Status);
/// <summary>
/// RequireResolved defaults to false when a caller leaves it out.
/// </summary>
public sealed record ApplySourcesRequest(OfferVersionDto Expected, string OperationId, bool RequireResolved = false);
public sealed record UndoSourceApplicationRequest(OfferVersionDto Expected, string OperationId);
