/*
 * Groups source materials with three availability flags, extension strings and a long byte limit.
 */
namespace LorbeZo.Local.Api.Contracts;

public sealed record SourceLibraryDto(
    IReadOnlyList<SourceMaterialDto> Materials,
    bool LinksAvailable,
    bool OcrAvailable,
    bool AiAvailable,
    IReadOnlyList<string> Extensions,
    long MaxFileBytes);
