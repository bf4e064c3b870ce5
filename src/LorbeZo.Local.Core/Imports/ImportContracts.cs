using LorbeZo.Local.Core.Catalog;

namespace LorbeZo.Local.Core.Imports;

/// <summary>How one source column lands in the imported row. For a parameter column
/// the mapping names and units the parameter it becomes.</summary>
public sealed record ColumnMapping(
    int Column,
    ImportField Field,
    string? ParameterName = null,
    string? ParameterUnit = null);

/// <summary>Everything one supplier configures about its sheet: where the header row is,
/// which column means what, and whether prices are gross.</summary>
public sealed record ImportSettings(
    string Supplier,
    string Sheet,
    int HeaderRow,
    DecimalSeparator DecimalSeparator,
    bool PricesGross,
    DateOnly PriceDate,
    IReadOnlyList<ColumnMapping> Columns);

/// <summary>One parsed cell: the display text and, when it carries one, the number.</summary>
public sealed record SheetCell(string Text, decimal? Number = null)
{
    /// <summary>An empty cell.</summary>
    public static readonly SheetCell Empty = new("");
}

/// <summary>The cell grid of one sheet.</summary>
public sealed record SheetData(string Name, IReadOnlyList<IReadOnlyList<SheetCell>> Rows);

/// <summary>One data row after mapping, with everything the supplier should see about it.</summary>
public sealed record ImportedRow(
    int Row,
    string? SupplierCode,
    string? Ean,
    string Name,
    string UnitCode,
    string? UnitText,
    decimal? PurchasePrice,
    decimal? SalePrice,
    string TaxCode,
    string? Manufacturer,
    string? Category,
    string? ClientDescription,
    IReadOnlyList<ProductParameter> Parameters,
    IReadOnlyList<string> Issues,
    bool Blocking);
