namespace LorbeZo.Local.Core.Pricing;

/// <summary>The lower layer: <see cref="OfferCostLine"/>, kept with the line of the offer they cost.</summary>
public interface IOfferCostRepository
{
    /// <summary>
    /// Reads one section of an offer.
    /// </summary>
    Task<IReadOnlyList<OfferCostLine>> GetAsync(
        string offerId, int revision, CancellationToken cancellationToken);

    /// <summary>
    /// Replaces one section of an offer as a whole. Saving no contents is normal.
    /// </summary>
    Task SaveAsync(
        string offerId, int revision, IReadOnlyList<OfferCostLine> lines, CancellationToken cancellationToken);
}
