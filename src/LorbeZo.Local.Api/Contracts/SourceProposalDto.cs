/*
 * Defines an immutable positional record that bundles a proposal's material reference, checklist
 * fields, before and after text with diff segments, and conflict and duplicate references into one
 * value.
 */
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Documents;
using LorbeZo.Local.Core.Sources;

namespace LorbeZo.Local.Api.Contracts;

/// <summary>
/// Record equality compares each member, but Diff and ConflictsWith are compared by list reference,
/// so two instances holding separate lists with identical contents are unequal.
/// </summary>
public sealed record SourceProposalDto(
    string Id,
    string MaterialId,
    string MaterialName,
    int Version,
    ProposalKind Kind,
    string Group,
    string Label,
    string Value,
    ChecklistStatus Status,
    ChecklistSourceDto Source,
    string Note,
    ChecklistFix Fix,
    string? Unit,
    string? Quantity,
    string? Name,
    bool Decided,
    bool Editable,
    string? TargetBlockId,
    string? TargetTitle,
    string Before,
    string After,
    IReadOnlyList<DiffSegment> Diff,
    IReadOnlyList<string> ConflictsWith,
    string? Conflict,
    string? Duplicate,
    string? AppliedIn);
