/*
 * Immutable request record with an expected offer version, where every other field is nullable and
 * so may be left unset.
 */
namespace LorbeZo.Local.Api.Contracts;

public sealed record UpdateBlockRequest(
    OfferVersionDto Expected,
    string? OperationId,
    string? Markdown,
    string? Title,
    bool? Hidden,
    bool? PageBreakBefore);
