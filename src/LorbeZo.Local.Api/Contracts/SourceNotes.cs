/*
 * Positional records carrying source-material notes through the API: per-requirement items with
 * proposed and decided statuses, page and line coverage, and a per-material summary that nests
 * coverage with warnings and scans.
 */
using LorbeZo.Local.Core.Sources;

namespace LorbeZo.Local.Api.Contracts;

/// <summary>Uwaga z listy kontrolnej.</summary>
public sealed record SourceRequirementDto(
    string Id,
    string MaterialId,
    string MaterialName,
    int Version,
    RequirementKind Kind,
    string Text,
    ChecklistSourceDto Source,
    RequirementStatus ProposedStatus,
    bool ProposedByModel,
    RequirementStatus Status,
    bool Decided,
    bool NeedsRecheck,
    string BlockId,
    string BlockTitle,
    string Note);

/// <summary>
/// Page problems are given as lists of page numbers, while line progress is a pair of counts.
/// </summary>
public sealed record SourceCoverageDto(
    int Pages,
    IReadOnlyList<int> UnreadPages,
    IReadOnlyList<int> WeakPages,
    int AnalyzedLines,
    int TotalLines,
    bool Complete,
    bool ByModel);

/// <summary>
/// Injections use the same ChecklistSourceDto type as a requirement's Source.
/// </summary>
public sealed record SourceMaterialNotesDto(
    string MaterialId,
    string MaterialName,
    int Version,
    SourceFormat Format,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<ChecklistSourceDto> Injections,
    SourceCoverageDto Coverage,
    IReadOnlyList<ScanPageDto> Scans,
    bool HasLayout);
