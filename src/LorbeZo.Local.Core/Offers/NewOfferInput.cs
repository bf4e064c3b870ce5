using System.Diagnostics.CodeAnalysis;

namespace LorbeZo.Local.Core.Offers;

/// <summary>
/// Everything creating a new offer needs from the staff member.
/// </summary>
/// <remarks>
/// The snapshots are copies taken when the draft is created, so later edits to the client
/// record, the investment or the workspace settings never leak into an already-sent
/// document.
/// </remarks>
public sealed record NewOfferInput
{
    public required OfferType OfferType { get; init; }

    public string? Title { get; init; }

    public string? ClientId { get; init; }

    public string? InvestmentId { get; init; }

    /// <summary>
    /// Each snapshot defaults to an empty instance, so none is null when the caller sets nothing.
    /// </summary>
    public PartySnapshot Customer { get; init; } = new();

    public InvestmentSnapshot Investment { get; init; } = new();

    public SellerSnapshot Seller { get; init; } = new();

    /// <summary>The offer's brief.</summary>
    public OfferBrief? Brief { get; init; }

    /// <summary>
    /// No range is checked here, so zero or negative values pass through unchanged.
    /// </summary>
    public int ValidityDays { get; init; } = 30;

    public int TemplateVersion { get; init; } = 1;
}
