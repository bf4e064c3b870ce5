/*
 * Immutable request record pairing an expected offer version with an optional operation id,
 * after-block id and title.
 */
namespace LorbeZo.Local.Api.Contracts;

public sealed record AddBlockRequest(
    OfferVersionDto Expected,
    string? OperationId,
    string? AfterBlockId,
    string? Title);
