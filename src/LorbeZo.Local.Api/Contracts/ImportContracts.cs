/*
 * Data records for catalog imports: analysis results with a preview, the request that applies
 * selected rows with settings, and a summary of an import's outcome.
 */
using LorbeZo.Local.Core.Imports;

namespace LorbeZo.Local.Api.Contracts;

public sealed record ImportAnalysisDto(
    int DataRows,
    IReadOnlyList<ImportRowDto> Preview,
    IReadOnlyList<ImportCandidateDto> Candidates,
    ImportCountsDto Counts);

public sealed record ApplyImportRequest(
    ImportSettings Settings,
    IReadOnlyList<int> Rows,
    bool RememberMapping);

/// <summary>
/// AppliedAt and UndoneAt are nullable, so each can be left empty when that step has no timestamp.
/// </summary>
public sealed record ImportSummaryDto(
    string Id,
    int Number,
    string FileName,
    string Supplier,
    CatalogImportStatus Status,
    int Created,
    int Updated,
    int Conflicts,
    int Unchanged,
    int Skipped,
    DateTime CreatedAt,
    DateTime? AppliedAt,
    DateTime? UndoneAt,
    IReadOnlyList<string> Notes);
