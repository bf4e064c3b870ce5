/*
 * Records gather proposals, per-requirement states and per-material notes into one view, whose
 * computed properties count open proposals and pick those ready to apply.
 */
using LorbeZo.Local.Core.Documents;

namespace LorbeZo.Local.Core.Sources;

public sealed record SourceRequirementView(
    string Id,
    string MaterialId,
    int Version,
    RequirementKind Kind,
    string Text,
    ChecklistSource Source,
    RequirementStatus ProposedStatus,
    bool ProposedByModel,
    RequirementStatus Status,
    bool Decided,
    bool NeedsRecheck,
    string? BlockId,
    string? BlockTitle,
    string? Note);

public sealed record SourceMaterialNotes(
    string MaterialId,
    int Version,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<ChecklistSource> Injections,
    SourceCoverage Coverage,
    IReadOnlyList<ScanPage> Scans,
    bool HasLayout);

public sealed record SourceView(
    IReadOnlyList<SourceProposal> Proposals,
    IReadOnlyList<SourceRequirementView> Requirements,
    IReadOnlyList<SourceMaterialNotes> Materials)
{
    /// <summary>
    /// Counts proposals not yet applied whose item still has Need status, recomputed on each read.
    /// </summary>
    public int Open => Proposals.Count(p => p.AppliedIn is null && p.Item.Status == ChecklistStatus.Need);

    /// <summary>
    /// Lazily yields unapplied proposals with Ok status, a decision made and a non-null Apply; each
    /// enumeration runs the filter again.
    /// </summary>
    public IEnumerable<SourceProposal> ToApply =>
        Proposals.Where(p => p.AppliedIn is null && p.Item.Status == ChecklistStatus.Ok && p.Decided && p.Item.Apply is not null);
}
