namespace LorbeZo.Contracts.Sync;

public enum DevicePlatform { Unknown, Desktop, Android, Ios }

public enum PairingRelationship { PhonePdaOffice, SameUser, Collaborator, Trusted }

public enum PairingStatus { PendingPeer, Active, Revoked }

// Aliases keep the older spellings (sanitizer, bundle builder) on the same values as the wire names.
public enum CatalogScopeMode { None, SalesOnly, FullWithCosts, PublicLimited = SalesOnly, PublicFull = FullWithCosts }

/// <summary>
/// Linked is an alias of OfferLinkedOnly, not a separate value.
/// </summary>
public enum ClientsScopeMode { None, OfferLinkedOnly, All, Linked = OfferLinkedOnly }

/// <summary>
/// Selected and AllowedOffers are both the same value as SelectedOnly.
/// </summary>
public enum OffersScopeMode { None, SelectedOnly, All, Selected = SelectedOnly, AllowedOffers = SelectedOnly }
