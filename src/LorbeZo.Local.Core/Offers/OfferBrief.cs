/*
 * Immutable records for an offer's free-text brief, a reference file identified by name, SHA-256
 * hash and size, and a materials-availability flag with an optional confirmation date.
 */
namespace LorbeZo.Local.Core.Offers;

/// <summary>Brief oferty: wolny tekst.</summary>
public sealed record OfferBrief
{
    public string Needs { get; init; }
    public string Deadline { get; init; }
    public string Constraints { get; init; }
    public string Budget { get; init; }
    public string Agreements { get; init; }
}

public sealed record ReferenceDocument
{
    public required string FileName { get; init; }
    public required string Sha256 { get; init; }
    public long SizeBytes { get; init; }
    /// <summary>
    /// Empty by default, so an unset Intents is never null.
    /// </summary>
    public IReadOnlyList<ReferenceIntent> Intents { get; init; } = [];
}

public sealed record MaterialsAvailability
{
    public bool Confirmed { get; init; }
    public DateOnly? ConfirmedOn { get; init; }
}
