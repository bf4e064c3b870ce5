using LorbeZo.Local.Core.Sources;
using LorbeZo.Local.Infrastructure.Sources;

namespace LorbeZo.Local.Api.Sources;

/// The listing view: the stored material plus whatever its job currently says.
internal sealed record SourceEntry(
    SourceMaterial Material,
    SourceJob Job,
    StoredReading? Reading,
    bool Corrected,
    SourceAnalysis? Analysis,
    bool HasPreview);

/// <summary>
/// Takes no arguments, so the user-facing message is fixed: it asks for the page as a PDF or
/// screenshot instead.
/// </summary>
internal sealed class LinksUnavailableException()
    : Exception("Strony internetowe odczytujemy w aplikacji Ofertify na komputerze. Tutaj zapisz stronę jako PDF albo zrób zrzut ekranu i dodaj plik.");
