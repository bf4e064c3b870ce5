namespace LorbeZo.Local.Core.Offers;

/// <summary>
/// The offer number's day reservation: the last value handed out for each day, kept
/// beside the offers it numbers so the serial survives a restart (ADR-026).
/// </summary>
public interface IOfferNumberGenerator
{
    /// <summary>
    /// Returns the next number of the day, at least 1 and one past every number
    /// already used that day.
    /// </summary>
    Task<string> NextAsync(DateTime date, CancellationToken cancellationToken);
}
