/*
 * Immutable records describe a PDF import: a draft holds the page count, warnings and numbered
 * candidate lines, and an approval names an index and whether its price is kept.
 */
using LorbeZo.Local.Core.Documents;

namespace LorbeZo.Local.Infrastructure.Imports;

/// <summary>
/// Price stays as text beside the nullable PriceValue, so a line can keep its price text without a
/// number.
/// </summary>
public sealed record PdfCandidate(
    int Index,
    ChecklistSource Source,
    string Name,
    decimal? Quantity,
    string Unit,
    string Price,
    decimal? PriceValue,
    string SimilarProductId,
    string SimilarName,
    IReadOnlyList<string> Flags,
    bool SelectedByDefault);

public sealed record PdfImportDraft(
    string Id,
    string FileName,
    int Pages,
    IReadOnlyList<PdfCandidate> Candidates,
    IReadOnlyList<string> Warnings);

public sealed record PdfApproval(
    int Index,
    bool WithPrice);
