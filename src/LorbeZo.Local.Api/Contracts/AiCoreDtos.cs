using System.Diagnostics.CodeAnalysis;
using LorbeZo.Local.Core.Ai;

namespace LorbeZo.Local.Api.Contracts;

/// <summary>
/// Wynik asystenta dla jednej sekcji. <see cref="CanApply"/> mówi, czy tekst
/// można zwyczajnie zastosować.
/// </summary>
[SuppressMessage("Performance", "CA1819:Properties should not return arrays", Justification = "Tablice stringów są płytkie i niezmiennicze; przechodzą pomiędzy wątkami bez efektów ubocznych, alokacja kopii przy każdym dostępie byłaby nieuzasadniona.")]
public sealed record AiSectionProposalDto(
    string BlockId,
    string Title,
    string Markdown,
    IReadOnlyList<string> MissingInformation,
    IReadOnlyList<AiViolationDto> Violations,
    IReadOnlyList<TextProblem> Problems,
    bool CanApply,
    double Seconds);

/// <summary>
/// Wynik filtrowania katalogu wraz z liczbą kandydatów
/// (<see cref="CandidateCount"/>) i czasem trwania (<see cref="Seconds"/>).
/// </summary>
[SuppressMessage("Performance", "CA1819:Properties should not return arrays", Justification = "Płytkie niezmienniki; patrz AiSectionProposalDto.")]
public sealed record AiProductsDto(
    IReadOnlyList<AiProductProposalDto> Products,
    IReadOnlyList<string> Questions,
    bool BuysMaterials,
    bool OrdersWork,
    int CandidateCount,
    double Seconds);

/// <summary>
/// One proposed product, as carried in AiProductsDto.Products. Every member is a string or a bool,
/// with no list members, so unlike the records above it needs no CA1819 suppression.
/// </summary>
public sealed record AiProductProposalDto(
    string ProductId,
    string Name,
    string UnitSymbol,
    string Reason,
    bool AlreadyInOffer);

/// <summary>
/// Profil firmy.
/// </summary>
public sealed record CompanyProfileDto(
    string Name,
    string Tagline,
    string Address,
    string TaxId,
    string Phone,
    string Email,
    string Website);

/// <summary>
/// Profil handlowca.
/// </summary>
public sealed record SellerProfileDto(
    string Name,
    string Role,
    string Phone,
    string Email,
    string FooterLink,
    string PhotoAssetId);
