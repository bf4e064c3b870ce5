using LorbeZo.Local.Core.Documents;

namespace LorbeZo.Local.Api.Contracts;

/// <summary>Odpowiedź prewalidacji: uwagi + decyzje użytkownika na polach listy.</summary>
public sealed record ChecklistDto(
    string FileName,
    bool HasLayout,
    int Pages,
    IReadOnlyList<ChecklistItemDto> Items,
    IReadOnlyList<ChecklistSourceDto> Injections,
    IReadOnlyList<string> Warnings,
    int Open,
    int Resolved,
    DateTime CreatedAt,
    DateTime? AppliedAt,
    IReadOnlyList<ScanPageDto> Scans);

/// <summary>Wynik odczytu jednej strony skanu: czy odczytano i z jaką pewnością.</summary>
public sealed record ScanPageDto(
    int Page,
    bool Read,
    double? Confidence,
    bool Weak);

/// <summary>Uwaga do pola listy wraz ze źródłem, poprawką i decyzją użytkownika.</summary>
public sealed record ChecklistItemDto(
    string Id,
    string Group,
    string Label,
    string Value,
    ChecklistStatus Status,
    ChecklistSourceDto Source,
    string? Note,
    ChecklistFix Fix,
    string? Unit,
    string? Quantity,
    bool Decided,
    string? Apply = null);

/// <summary>Decyzja użytkownika: status + ewentualna jednostka i ilość.</summary>
public sealed record ChecklistDecisionRequest(
    ChecklistStatus Status,
    string? Unit,
    string? Quantity);
