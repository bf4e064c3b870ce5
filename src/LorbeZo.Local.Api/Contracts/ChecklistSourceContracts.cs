/*
 * Records that locate a checklist item's source: page, bounding box, optional quote and
 * confidence.
 */
namespace LorbeZo.Local.Api.Contracts;

public sealed record ChecklistBoxDto(
    double X,
    double Y,
    double Width,
    double Height);

public sealed record ChecklistSourceDto(
    int Page,
    ChecklistBoxDto Box,
    string? Quote,
    double? Confidence);
