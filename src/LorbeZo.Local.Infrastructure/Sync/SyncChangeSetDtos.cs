/*
 * Immutable records describing the items of a sync change set (products, clients, offers and
 * mobile drafts), each with display fields and, except for drafts, the SyncItemAction to apply.
 */
namespace LorbeZo.Local.Infrastructure.Sync;

/// <summary>
/// Each net price is nullable on its own, so a diff can carry an old value, a new value, both or
/// neither.
/// </summary>
public sealed record SyncProductDiffDto(
    string Id,
    string LocalTargetId,
    string Name,
    string Sku,
    string Category,
    string Unit,
    SyncItemAction Action,
    decimal? OldSalePriceNet,
    decimal? NewSalePriceNet,
    decimal? OldPurchasePriceNet,
    decimal? NewPurchasePriceNet);

public sealed record SyncClientDiffDto(
    string Id,
    string LocalTargetId,
    string Name,
    string TaxId,
    SyncItemAction Action,
    int InvestmentsCount);

/// <summary>
/// LocalRevision may be null, but IncomingRevision always has a value.
/// </summary>
public sealed record SyncOfferDiffDto(
    string OfferId,
    string Number,
    string Title,
    string CustomerName,
    int? LocalRevision,
    int IncomingRevision,
    decimal NetTotal,
    SyncItemAction Action,
    bool HasInternalCosts,
    int FilesCount);

/// <summary>
/// Unlike the other records, this one carries no action and has a single TempOrOfferId as its
/// identifier.
/// </summary>
public sealed record SyncMobileDraftDiffDto(
    string TempOrOfferId,
    string Title,
    string CustomerName,
    int MeasuredItemsCount,
    int ReferenceFilesCount);
