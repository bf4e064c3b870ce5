/*
 * Records used by the duplicate-product endpoints: a scan result of candidate product pairs with
 * similarity, verdict, reasons and a merge flag, plus request bodies that name a pair by its two
 * product ids, one of them also carrying a decision.
 */
using LorbeZo.Local.Api.Contracts;

namespace LorbeZo.Local.Api.Endpoints;

public sealed record DuplicatePairDto(
    string Key,
    ProductDto A,
    ProductDto B,
    double Similarity,
    Infrastructure.Catalog.DuplicateVerdict Verdict,
    IReadOnlyList<string> Reasons,
    string Note,
    bool CanMerge);

public sealed record DuplicateScanDto(DateTime ScannedAt, int ProductCount, IReadOnlyList<DuplicatePairDto> Pairs);

public sealed record DuplicateDecisionRequest(string AId, string BId, Infrastructure.Data.DuplicateDecision Decision);

public sealed record DuplicatePairRequest(string AId, string BId);
