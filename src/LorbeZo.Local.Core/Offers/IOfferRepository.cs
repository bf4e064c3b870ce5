namespace LorbeZo.Local.Core.Offers;

/// <summary>
/// The offer revisions that exist on this computer: one folder per offer, one structured
/// document per revision, so an offer version can be reconstituted without a server or
/// network access (ADR-002).
/// </summary>
public interface IOfferRepository
{
    /// <summary>Creates the offer's folder, its save log and its first revision.</summary>
    Task<StoredOffer> CreateAsync(OfferDocument document, CancellationToken cancellationToken);

    /// <summary>Returns the offer's current revision line, or <c>null</c> when there is none.</summary>
    Task<StoredOffer> FindAsync(string offerId, CancellationToken cancellationToken);

    /// <summary>
    /// Saves a new revision of the offer, refused when the one on disk is no longer the
    /// revision the save was made from. A retried save (same <paramref name="operationId"/>
    /// as the one on disk) returns the current state and writes nothing.
    /// </summary>
    Task<StoredOffer> SaveAsync(OfferDocument document,
        OfferVersion expected, string operationId, CancellationToken cancellationToken);

    /// <summary>
    /// The revision numbers of one offer, ascending; an offer with no folder, or one with
    /// a damaged record, reads as having none (ADR-024).
    /// </summary>
    Task<IReadOnlyList<OfferRevisionInfo>> GetRevisionsAsync(string offerId, CancellationToken cancellationToken);

    /// <summary>
    /// One specific stored revision, <c>null</c> when this offer does not have it.
    /// </summary>
    Task<OfferDocument> GetRevisionAsync(string offerId, int revision, CancellationToken cancellationToken);

    /// <summary>
    /// Reads every offer folder on this computer once, so an open learns what it needs
    /// about every offer in one pass rather than deciding per folder (ADR-033).
    /// </summary>
    IAsyncEnumerable<OfferScanResult> ScanAsync(CancellationToken cancellationToken);
}
