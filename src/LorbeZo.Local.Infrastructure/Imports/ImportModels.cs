using System.Collections.Generic;
using LorbeZo.Local.Core.Imports;

namespace LorbeZo.Local.Infrastructure.Imports;

/// <summary>
/// Sheets pairs each sheet name with its row count; SameFileImport may be null.
/// </summary>
public sealed record ImportDraft(
    string Id,
    string FileName,
    long SizeBytes,
    IReadOnlyList<(string Name, int RowCount)> Sheets,
    CatalogImportSummary? SameFileImport);

/// <summary>Column names from a file's header rows plus the suggested settings.</summary>
public sealed record ImportColumns(
    IReadOnlyList<(int Index, string Letter, string Title)> Columns,
    ImportSettings Suggested,
    bool RememberedMapping);

/// <summary>The data row count, the read rows and the import candidates.</summary>
public sealed record ImportAnalysis(
    int DataRows,
    IReadOnlyList<ImportedRow> Rows,
    IReadOnlyList<ImportCandidate> Candidates);
