/*
 * Positional record for one source material: identity, kind and format, a current version beside a
 * version list, status with nullable detail and error text, and three integer page lists.
 */
using LorbeZo.Local.Core.Sources;

namespace LorbeZo.Local.Api.Contracts;

public sealed record SourceMaterialDto(
    string Id,
    string Name,
    SourceKind Kind,
    SourceFormat Format,
    DateTime AddedAt,
    bool Excluded,
    SourceVersionDto Current,
    IReadOnlyList<SourceVersionDto> Versions,
    SourceStatus Status,
    string? Detail,
    string? Error,
    int Pages,
    IReadOnlyList<int> UnreadPages,
    IReadOnlyList<int> WeakPages,
    IReadOnlyList<int> NextBatchPages,
    bool Corrected,
    bool ByModel,
    bool HasPreview,
    bool Legacy);
