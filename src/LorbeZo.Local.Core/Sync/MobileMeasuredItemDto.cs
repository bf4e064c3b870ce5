/*
 * Positional record for one measured line; unit price and note stay null unless given.
 */
using LorbeZo.Local.Core.Catalog;

namespace LorbeZo.Local.Core.Sync;

public sealed record MobileMeasuredItemDto(
    string ProductId,
    ItemKind Kind,
    string Name,
    decimal Quantity,
    string Unit,
    decimal? UnitPriceNet = null,
    string? Note = null);
