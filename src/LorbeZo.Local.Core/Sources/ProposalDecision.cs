using LorbeZo.Local.Core.Documents;

namespace LorbeZo.Local.Core.Sources;

/// <summary>
/// Decyzja o propozycji to ZAPISANY FAKT (status, kiedy), nie usunięcie z listy.
/// Pozycję identyfikuje nazwa + wartość (z jednostką i ilością), nie numer wiersza.
/// </summary>
public sealed record ProposalDecision(
    ChecklistStatus Status,
    string? Unit = null,
    decimal? Quantity = null,
    string? Name = null,
    string? Value = null,
    DateTime DecidedAt = default);

/// <summary>
/// Akceptacja definicji to ŚWIADOMA DECYZJA kosztorysanta, zapisana jako jawny fakt.
/// KLUCZ to BlockId + BlockHash.
///
/// Świadomy ROZDZIAŁ od ProposalDecision: akceptacja definicji nie jest zatwierdzeniem pozycji
/// dokumentu, i na odwrót.
/// </summary>
public sealed record RequirementDecision(
    RequirementStatus Status,
    string BlockId,
    string BlockHash,
    DateTime DecidedAt);

/// <summary>
/// Kosztorysant zdecydował się wpisać tę pozycję do budżetu; efektem jest zadanie dla hosta,
/// nie zapis. KLUCZ (ContentKey) jest niezależny od numerów wierszy, obok niego zapisane są
/// materiał, wersja, etykieta i wartość.
/// </summary>
public sealed record AppliedProposal(
    string Id,
    string ContentKey,
    string MaterialId,
    int Version,
    string Label,
    string Value);
