/*
 * Record describing one offer: its identity and revision, number, status, currency, validity,
 * timestamps, template, customer, investment and seller snapshots, references and line items, with
 * defaults suited to a new draft. OfferStatusRules decides whether a status means the offer has
 * been issued.
 */
using LorbeZo.Local.Core.Sources;

namespace LorbeZo.Local.Core.Offers;

public sealed record OfferMetadata
{
    public int SchemaVersion { get; init; } = SchemaVersions.Current;
    public required string Id { get; init; }
    /// <summary>
    /// Starts at 1, and RestoredFromRevision stays null unless this revision is marked as restored
    /// from another one.
    /// </summary>
    public int Revision { get; init; } = 1;
    public int? RestoredFromRevision { get; init; }
    public required string Number { get; init; }
    public string Title { get; init; }
    public OfferType OfferType { get; init; } = OfferType.Mixed;
    public OfferStatus Status { get; init; } = OfferStatus.Draft;
    public bool Archived { get; init; }
    public string Currency { get; init; } = "PLN";
    public DateOnly? ValidUntil { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
    public string TemplateId { get; init; } = "standard";
    public int TemplateVersion { get; init; } = 1;
    public DateTime? SentAt { get; init; }
    public string ClientId { get; init; }
    public string InvestmentId { get; init; }
    public PartySnapshot Customer { get; init; } = new();
    public InvestmentSnapshot Investment { get; init; }
    public SellerSnapshot Seller { get; init; } = new();
    public string PaymentTerms { get; init; }
    public MaterialsAvailability Availability { get; init; }
    public OfferBrief Brief { get; init; }
    public IReadOnlyList<SourceMaterial> References { get; init; } = [];
    public string LastOperationId { get; init; }
    public IReadOnlyList<OfferItem> Items { get; init; } = [];
}

public static class OfferStatusRules
{
    /// <summary>
    /// Only Sent, Accepted, Rejected and Expired return true; Draft and any other status, including
    /// ones added later, return false.
    /// </summary>
    public static bool IsIssued(OfferStatus status) => status is OfferStatus.Sent
        or OfferStatus.Accepted or OfferStatus.Rejected or OfferStatus.Expired;
}
