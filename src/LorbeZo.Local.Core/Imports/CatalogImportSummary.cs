using System.Collections.Generic;

namespace LorbeZo.Local.Core.Imports;

/// <summary>
/// Metadane jednego importu katalogu — do listy importów i widoku szczegółu.
/// </summary>
public sealed record CatalogImportSummary(
    string ImportId,
    int Number,
    string? FileName,
    string? Supplier,
    CatalogImportStatus Status,
    int Created,
    int Updated,
    int Conflicts,
    int Unchanged,
    int Skipped,
    System.DateTime CreatedAt,
    System.DateTime? AppliedAt,
    System.DateTime? UndoneAt,
    IReadOnlyList<string> Notes);
