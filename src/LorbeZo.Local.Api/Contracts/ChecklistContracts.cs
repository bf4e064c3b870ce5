/*
 * Records for checklist decisions and PDF import; an import lists candidates numbered by Index,
 * and an apply request names candidates by that same Index, each with its own price choice.
 */
using LorbeZo.Local.Core.Documents;

namespace LorbeZo.Local.Api.Contracts;

public sealed record ChecklistDecisionsRequest(
    IReadOnlyList<string> ItemIds,
    ChecklistStatus Status);

public sealed record ApplyChecklistRequest(OfferVersionDto Expected);

/// <summary>
/// Quantity, Unit and Price are carried as text, while HasPrice is a separate flag.
/// </summary>
public sealed record PdfCandidateDto(
    int Index,
    ChecklistSourceDto Source,
    string Name,
    string Quantity,
    string Unit,
    string Price,
    bool HasPrice,
    string? SimilarProductId,
    string? SimilarName,
    IReadOnlyList<string> Flags,
    bool SelectedByDefault);

public sealed record PdfImportDto(
    string Id,
    string FileName,
    int Pages,
    IReadOnlyList<PdfCandidateDto> Candidates,
    IReadOnlyList<string> Warnings);

public sealed record PdfApprovalDto(int Index, bool WithPrice);

public sealed record PdfApplyRequest(IReadOnlyList<PdfApprovalDto> Items);
