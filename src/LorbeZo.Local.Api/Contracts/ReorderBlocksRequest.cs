/*
 * Immutable request record carrying an expected offer version, an optional operation id and a
 * read-only list of block ids.
 */
namespace LorbeZo.Local.Api.Contracts;

public sealed record ReorderBlocksRequest(
    OfferVersionDto Expected,
    string? OperationId,
    IReadOnlyList<string> BlockIds);
