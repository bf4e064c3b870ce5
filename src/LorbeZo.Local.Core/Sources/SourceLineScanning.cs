using LorbeZo.Local.Core.Documents;

namespace LorbeZo.Local.Core.Sources;

/// <summary>
/// One requirement line together with the source it came from.
/// </summary>
public sealed record SourceRequest(string Text, ChecklistSource Source);

/// <summary>
/// Pairs a requirement line's kind and text with its source.
/// </summary>
public sealed record SourceRequirementLine(RequirementKind Kind, string Text, ChecklistSource Source);

/// <summary>
/// Scan result: scope, requests and requirements, plus analyzed and total line counts.
/// </summary>
public sealed record SourceLinesReading(
    ReferenceReading Scope,
    IReadOnlyList<SourceRequest> Requests,
    IReadOnlyList<SourceRequirementLine> Requirements,
    int AnalyzedLines,
    int TotalLines);
