namespace LorbeZo.Local.Core.Imports;

/// <summary>
/// Skip is the zero value, so a column whose field was never set maps to nothing.
/// </summary>
public enum ImportField { Skip, SupplierCode, Ean, Name, Unit, PurchasePrice, SalePrice, TaxCode, Manufacturer, Category, ClientDescription, Parameter }

/// <summary>What reading a number from a spreadsheet tells the proposal: a value, no information, or nothing it can decide alone.</summary>
public enum NumberProblem { None, Invalid, Ambiguous }

/// <summary>
/// Comma is the zero value, so an unset separator reads numbers with a decimal comma.
/// </summary>
public enum DecimalSeparator { Comma, Dot }

/// <summary>
/// One row's place in the proposal screen: a price list grows or moves or is contradicted, and
/// those are three different decisions.
/// </summary>
public enum CandidateChange { New, Update, Conflict, Same }

/// <summary>Where a proposal's result stands; an undone import keeps its rows.</summary>
public enum CatalogImportStatus { Draft, Applied, Undone }
