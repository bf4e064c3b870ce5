/*
 * Immutable catalogue list criteria; Limit defaults to 500 and IncludeArchived to false, so a
 * query that sets neither keeps those defaults.
 */
using LorbeZo.Contracts;

namespace LorbeZo.Local.Core.Catalog;

/// <summary>Filter and paging for the catalog list.</summary>
public sealed record ProductQuery
{
    public string? Text { get; init; }

    public ProductKind? Kind { get; init; }
    public ItemKind? ItemKind { get; init; }

    public string? Category { get; init; }

    public bool IncludeArchived { get; init; }

    public int Limit { get; init; } = 500;
}
