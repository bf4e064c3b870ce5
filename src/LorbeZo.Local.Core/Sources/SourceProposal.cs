using LorbeZo.Local.Core.Documents;

namespace LorbeZo.Local.Core.Sources;

/// <summary>Propozycja wyciągnięta z materiału przez agenta AI. <see cref="Kind"/> włącza tryb zapisu: „dodaj wymaganie" / „zastąp blok" / „dodaj uwagę do bloku".
/// <para><see cref="ContentKey"/> = klucz treści, stabilny dla pozycji przeniesionej na kolejną wersję —
/// identyfikacja propozycji opiera się na treści, nigdy na pozycji w ciągu tekstu.</para></summary>
public sealed record SourceProposal(string Id, string ContentKey, string MaterialId, int Version, ProposalKind Kind, ChecklistItem Item,
    string? TargetBlockId, string? Before, string After, IReadOnlyList<string> ConflictsWith, string? Duplicate, string AppliedIn, bool Decided,
    string? ReplaceLine = null);
