using System.Text.Json;

namespace LorbeZo.Local.Core.Ai;

/// <summary>
/// Analyze-step result: reference-doc section titles, labeled document
/// fields, and extracted items. Every value carries the verbatim source
/// quote the model must emit.
/// <see cref="Raw"/> holds the raw model output.
/// <see cref="DroppedUnsourced"/> counts entries dropped for a missing or
/// unverifiable quote; <see cref="Warnings"/> carries the notes about them.
/// </summary>
public sealed record ReferenceAnalysis(
    IReadOnlyList<string> SectionTitles,
    IReadOnlyDictionary<string, SourcedValue> Fields,
    IReadOnlyList<ExtractedItem> Items,
    IReadOnlyList<string> Warnings,
    int DroppedUnsourced,
    ModelResult Raw);
