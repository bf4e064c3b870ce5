using LorbeZo.Local.Core.Documents;

namespace LorbeZo.Local.Infrastructure.Sources;

/// <summary>
/// Zapisany odczyt dokumentu: użyty ekstraktor, dostępność OCR, tekst i czas odczytu (T062).
/// </summary>
#pragma warning disable IDE0055
public sealed record StoredReading(
    string Extractor,
    bool OcrAvailable,
    DocumentText Text,
    DateTime ReadAt)
{
    /// <summary>Ekstraktor wpisywany, gdy operator <i>własną ręką</i> poprawia odczyt.
    /// </summary>
    public const string UserCorrected = "user";
}
#pragma warning restore IDE0055
