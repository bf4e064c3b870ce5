/*
 * Holds the stored result of analysing one source material: its hashes and prompt version, the
 * reference scope, catalog matches, requests and requirement lines, AI assessments, warnings and
 * line counts.
 */
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Documents;
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Core.Sources;

/// <summary>A versioned report for one source. Older v1 reports remain readable for display only.</summary>
public sealed record SourceAnalysis
{
    public required string MaterialId { get; init; }
    /// <summary>
    /// This defaults to 1 when unset, so a record created without a version counts as v1.
    /// </summary>
    public int Version { get; init; } = 1;
    public required string Sha256 { get; init; }
    public required string ReadingHash { get; init; }
    public required string PromptVersion { get; init; }
    public bool ByModel { get; init; }
    public DateTime CreatedAt { get; init; }
    public required ReferenceReading Scope { get; init; }
    /// <summary>
    /// Keys compare ordinally, so keys that differ only in case stay distinct.
    /// </summary>
    public Dictionary<string, CatalogMatch> TableMatches { get; init; } =
        new(StringComparer.Ordinal);
    public Dictionary<string, List<CatalogMatch>> ScopeMatches { get; init; } =
        new(StringComparer.Ordinal);
    public IReadOnlyList<SourceRequest> Requests { get; init; } = [];
    public IReadOnlyList<RequestPart> RequestParts { get; init; } = [];
    public IReadOnlyList<SourceRequirementLine> Requirements { get; init; } = [];
    public IReadOnlyList<RequirementAiCheck> Assessments { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public int AnalyzedLines { get; init; }
    public int TotalLines { get; init; }

    /// <summary>
    /// These are nullable, so a report can leave both unset.
    /// </summary>
    public IReadOnlyList<ChecklistItem>? LegacyItems { get; init; }
    public IReadOnlyList<ChecklistSource>? LegacyInjections { get; init; }
}
