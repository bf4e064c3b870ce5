namespace LorbeZo.Local.Core.Offers;

/// <summary>
/// Where an offer stands in its own life, separate from the number it carries.
/// </summary>
public enum OfferStatus
{
    /// <summary>Being prepared; nothing has been given to anyone.</summary>
    Draft,
    /// <summary>Checked and ready to give over.</summary>
    Ready,
    /// <summary>Sent to the client.</summary>
    Sent,
    /// <summary>The client bought.</summary>
    Accepted,
    /// <summary>The client put it aside.</summary>
    Rejected,
    /// <summary>Its validity ran out without an answer.</summary>
    Expired
}

/// <summary>
/// What kind of execution the offer is about.
/// </summary>
public enum OfferType
{
    /// <summary>Z dostawą towarów.</summary>
    Materials,
    /// <summary>Tylko usługa, bez towarów.</summary>
    Services,
    /// <summary>Towary i usługa razem.</summary>
    Mixed
}

/// <summary>What a reference document is used for when an offer is made.</summary>
public enum ReferenceIntent { Structure, Tone, Content, CatalogCandidates }
