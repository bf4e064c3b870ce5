/*
 * Immutable record describing a numbered source file by its name, byte size, time added, optional
 * URL, final URL and title.
 */
namespace LorbeZo.Local.Api.Contracts;

public sealed record SourceVersionDto(
    int Number,
    string FileName,
    long SizeBytes,
    DateTime AddedAt,
    string? Url,
    string? FinalUrl,
    string? Title);
