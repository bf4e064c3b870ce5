/*
 * Immutable records carrying reference data (units, tax rates, categories) and the spreadsheet
 * import steps: an uploaded draft with its sheets, a request naming sheet, header row and
 * supplier, the columns found, and mappable fields.
 */
using LorbeZo.Local.Core.Imports;

namespace LorbeZo.Local.Api.Contracts;

public sealed record TaxRateDto(
    string Code,
    string Label,
    string Description);

public sealed record ReferenceDataResponse(
    IReadOnlyList<UnitDto> Units,
    IReadOnlyList<TaxRateDto> TaxRates,
    IReadOnlyList<string> Categories);

public sealed record ImportSheetDto(
    string Name,
    int Rows);

public sealed record ImportDraftDto(
    string Id,
    string FileName,
    long SizeBytes,
    IReadOnlyList<ImportSheetDto> Sheets,
    ImportSummaryDto? SameFileImport);

public sealed record ImportColumnsRequest(
    string Sheet,
    int HeaderRow,
    string Supplier);

public sealed record ImportColumnDto(
    int Index,
    string Header,
    string Example);

/// <summary>
/// Pairs a core ImportField value with a display label.
/// </summary>
public sealed record ImportFieldOptionDto(
    ImportField Field,
    string Label);
