namespace LorbeZo.Local.Core.Offers;

/// <summary>
/// Brings one offer's folder back to a state its current revision line can be read
/// from, after its own save stopped between folder changes, and leaves every other
/// folder alone (ADR-033).
/// </summary>
public interface IOfferRecovery
{
    /// <summary>
    /// OfferService.GetAsync calls this, when configured, before every read.
    /// </summary>
    Task RecoverAsync(string? offerId, CancellationToken cancellationToken);
}
