/*
 * Immutable positional records group a reading into scope stages with items, totals, and party and
 * term lines.
 */
namespace LorbeZo.Local.Core.Documents;

public sealed record ReferenceLine(int Page, TextLine Line, string Text, bool Bullet);

public sealed record ScopeItem(
    string Text,
    decimal? Quantity,
    string? Unit,
    ChecklistSource Source);

public sealed record ScopeStage(
    string Title,
    ChecklistSource Source,
    IReadOnlyList<ScopeItem> Items);

/// <summary>
/// Each amount may be null on its own, and nothing here checks them against each other.
/// </summary>
public sealed record ReferenceTotals(
    decimal? Net,
    decimal? VatRate,
    decimal? Gross,
    ChecklistSource Source);

/// <summary>
/// Record equality compares these lists by reference, not by their contents.
/// </summary>
public sealed record ReferenceReading(
    IReadOnlyList<ScopeStage> Stages,
    ReferenceTotals Totals,
    IReadOnlyList<ReferenceLine> Parties,
    IReadOnlyList<ReferenceLine> Terms,
    bool ByModel);
