/*
 * Immutable positional records describe a checklist: ReferenceChecklist holds items, warnings and
 * optional per-page scans, and each ChecklistItem may embed one ChecklistLine.
 */
using System;
using System.Collections.Generic;

namespace LorbeZo.Local.Core.Documents;

public sealed record ScanPage(
    int Page,
    bool Read,
    double? Confidence,
    bool Weak);

public sealed record ChecklistLine(
    string Name,
    decimal? Quantity,
    string? Unit,
    string? ProductId = null,
    string? ProductName = null,
    string? Stage = null,
    bool Scope = false);

/// <summary>
/// Trailing parameters default to ChecklistFix.None and null, so callers may omit them.
/// </summary>
public sealed record ChecklistItem(
    string Id,
    string? Group,
    string Label,
    string? Value,
    ChecklistStatus Status,
    ChecklistSource Source,
    string? Note,
    ChecklistFix Fix = ChecklistFix.None,
    string? Apply = null,
    string? ApplyValue = null,
    ChecklistLine? Line = null,
    string? Conflict = null);

/// <summary>
/// Record equality compares these lists by reference, not by content; Scans defaults to null rather
/// than an empty list.
/// </summary>
public sealed record ReferenceChecklist(
    string ReferenceSha256,
    string FileName,
    bool HasLayout,
    int Pages,
    IReadOnlyList<ChecklistItem> Items,
    IReadOnlyList<ChecklistSource> Injections,
    IReadOnlyList<string> Warnings,
    DateTime CreatedAt,
    IReadOnlyList<ScanPage>? Scans = null);
