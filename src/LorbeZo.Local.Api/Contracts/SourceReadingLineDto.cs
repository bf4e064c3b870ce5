/*
 * Holds one text line, its box and a confidence that may be null.
 */
namespace LorbeZo.Local.Api.Contracts;

public sealed record SourceReadingLineDto(string Text, ChecklistBoxDto Box, double? Confidence);
