namespace LorbeZo.Local.Core.Offers;

/// <summary>One offer as it is written to <c>offer.md</c>: front matter and the document's blocks.</summary>
public sealed record OfferDocument(OfferMetadata Metadata, IReadOnlyList<OfferBlock> Blocks);

/// <summary>
/// The revision a save was made from: its number and the lower-hex SHA-256 of the
/// <c>offer.md</c> it was read from. A save against another version is refused.
/// </summary>
public sealed record OfferVersion(int Revision, string ContentHash);

/// <summary>An offer read from its folder, with the version it was read at.</summary>
public sealed record StoredOffer(OfferDocument Document, OfferVersion Version)
{
    /// <summary>
    /// This is the same id as the metadata's; UpdateAsync refuses changes that alter it.
    /// </summary>
    public string Id => Document.Metadata.Id;
}

/// <summary>One stored revision of an offer and when it was saved.</summary>
public sealed record OfferRevisionInfo(int Revision, DateTime SavedAt);

/// <summary>One offer folder read by a scan: the offer, or why it could not be read.</summary>
public sealed record OfferScanResult(string FolderName, StoredOffer? Offer, string? Error);

/// <summary>How many offers a rebuilt index holds, and the folders it had to skip ("folder: error").</summary>
public sealed record OfferIndexRebuildResult(int Indexed, IReadOnlyList<string> Errors);

/// <summary>The <c>offer.md</c> format version this program writes.</summary>
public static class SchemaVersions
{
    /// <summary>
    /// This is the default for OfferMetadata.SchemaVersion.
    /// </summary>
    public const int Current = 2;
}

/// <summary>The offer does not exist on this computer.</summary>
public sealed class OfferNotFoundException : Exception
{
    public OfferNotFoundException(string offerId)
        : base($"Nie znaleziono oferty {offerId}.")
    {
    }
}

/// <summary>The offer was saved elsewhere since it was read (the version on disk is <c>current</c>).</summary>
public sealed class OfferConflictException : Exception
{
    /// <summary>
    /// The message names only the current revision number; the content hash stays out of it.
    /// </summary>
    public OfferConflictException(OfferVersion current)
        : base($"Oferta została w międzyczasie zmieniona (bieżąca wersja: {current.Revision}). Odśwież ją i wprowadź zmianę ponownie.")
    {
    }
}
