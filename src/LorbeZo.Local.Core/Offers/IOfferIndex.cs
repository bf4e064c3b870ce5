namespace LorbeZo.Local.Core.Offers;

/// <summary>
/// The offers that exist on this computer, kept as one disposable index so that finding
/// "what was quoted here, when, and after which revision" does not open every folder
/// (ADR-026). It can be regenerated from its source — the offer directories — and a damaged
/// index is rebuilt rather than repaired (ADR-002); losing it loses nothing.
/// </summary>
public interface IOfferIndex
{
    /// <summary>Records a saved offer, replacing what the index knew about it.</summary>
    Task UpsertAsync(StoredOffer offer, CancellationToken cancellationToken);

    /// <summary>
    /// Forgets an offer whose folder is gone or cannot be read. Idempotent: forgetting
    /// what was not there forgets nothing.
    /// </summary>
    Task RemoveAsync(string offerId, CancellationToken cancellationToken);

    /// <summary>Lists offers by number, number part, client, total, status and save time, newest save first.</summary>
    Task<IReadOnlyList<OfferSummary>> QueryAsync(
        OfferQuery query, CancellationToken cancellationToken);

    /// <summary>
    /// Recreates the index's table from <paramref name="repository"/>'s own records and
    /// swaps it in atomically, leaving the previous table intact until the new one is
    /// complete (ADR-002).
    /// </summary>
    Task<OfferIndexRebuildResult> RebuildAsync(IOfferRepository repository, CancellationToken cancellationToken);
}
