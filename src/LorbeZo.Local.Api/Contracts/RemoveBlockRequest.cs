/*
 * Immutable request record holding an expected offer version and an optional operation id.
 */
namespace LorbeZo.Local.Api.Contracts;

public sealed record RemoveBlockRequest(
    OfferVersionDto Expected,
    string? OperationId);
