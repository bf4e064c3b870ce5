/*
 * Immutable records shape a source material's reading, as pages holding lines plus warnings, and
 * the request bodies for correcting page text and for linking, changing or excluding sources; the
 * three source requests each carry an expected offer version and an operation id.
 */
using LorbeZo.Local.Core.Documents;
using LorbeZo.Local.Core.Sources;

namespace LorbeZo.Local.Api.Contracts;

public sealed record SourceReadingPageDto(
    int Number,
    double Width,
    double Height,
    PageSource Source,
    double? Confidence,
    IReadOnlyList<SourceReadingLineDto> Lines);

public sealed record SourceReadingDto(
    string MaterialId,
    int Version,
    SourceFormat Format,
    bool Corrected,
    IReadOnlyList<SourceReadingPageDto> Pages,
    IReadOnlyList<string> Warnings);

public sealed record CorrectedPageInput(int Number, string Text);

public sealed record CorrectReadingRequest(IReadOnlyList<CorrectedPageInput> Pages);

public sealed record AddSourceLinkRequest(OfferVersionDto Expected, string OperationId, string Url);

public sealed record SourceChangeRequest(OfferVersionDto Expected, string OperationId);

public sealed record ExcludeSourceRequest(OfferVersionDto Expected, string OperationId, bool Excluded);
