/*
 * Immutable records that carry an import preview: detected columns with suggested settings and
 * field options, parsed rows with their issues, per-row candidate changes, and totals per change
 * kind. They hold data only and have no behaviour.
 */
using LorbeZo.Local.Core.Imports;

namespace LorbeZo.Local.Api.Contracts;

public sealed record ImportColumnsDto(
    IReadOnlyList<ImportColumnDto> Columns,
    ImportSettings Suggested,
    bool RememberedMapping,
    IReadOnlyList<ImportFieldOptionDto> Fields);

public sealed record ImportRowDto(
    int Row,
    string? SupplierCode,
    string? Ean,
    string? Name,
    string? Unit,
    string? PurchasePrice,
    string? SalePrice,
    string? TaxCode,
    IReadOnlyList<string> Issues,
    bool Blocking);

/// <summary>
/// Selectable and SelectedByDefault are separate flags, and nothing here stops a candidate from
/// being selected by default while not selectable.
/// </summary>
public sealed record ImportCandidateDto(
    int Row,
    CandidateChange Change,
    string Name,
    string? SupplierCode,
    string? ProductId,
    IReadOnlyList<string> Changes,
    IReadOnlyList<string> Issues,
    bool Selectable,
    bool SelectedByDefault);

public sealed record ImportCountsDto(
    int All,
    int New,
    int Update,
    int Conflict,
    int Missing,
    int Same);
