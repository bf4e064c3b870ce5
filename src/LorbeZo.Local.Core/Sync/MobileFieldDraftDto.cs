/*
 * Init-only record for a field draft: title, offer type, optional client and investment ids or
 * snapshots, brief, measured items, reference files and capture time.
 */
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Core.Sync;

public sealed record MobileFieldDraftDto
{
    public string OfferId { get; init; }
    public required string Title { get; init; }
    /// <summary>
    /// A draft that omits its type falls back to Mixed.
    /// </summary>
    public OfferType OfferType { get; init; } = OfferType.Mixed;
    public string? ClientId { get; init; }
    public string? InvestmentId { get; init; }
    public PartySnapshot? Customer { get; init; }
    public InvestmentSnapshot? Investment { get; init; }
    public OfferBrief? Brief { get; init; }
    /// <summary>
    /// Both lists default to empty when omitted.
    /// </summary>
    public IReadOnlyList<MobileMeasuredItemDto> MeasuredItems { get; init; } = [];
    public IReadOnlyList<MobileReferenceFileDto> ReferenceFiles { get; init; } = [];
    public DateTime CapturedAt { get; init; }
}
