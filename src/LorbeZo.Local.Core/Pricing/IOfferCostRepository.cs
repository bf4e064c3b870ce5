namespace LorbeZo.Local.Core.Pricing;

/// <summary>The lower layer: <see cref="OfferCostLine"/>, kept with the line of the offer they cost.</summary>
public interface IOfferCostRepository
{
    /// <summary>
    /// Reads the line costs of one offer revision.
    /// </summary>
    Task<IReadOnlyList<OfferCostLine>> GetAsync(
        string offerId, int revision, CancellationToken cancellationToken);

    /// <summary>
    /// Replaces the line costs of one offer revision as a whole. Saving none is normal.
    /// </summary>
    Task SaveAsync(
        string offerId, int revision, IReadOnlyList<OfferCostLine> lines, CancellationToken cancellationToken);
}
