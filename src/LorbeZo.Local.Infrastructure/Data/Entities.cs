/*
 * Plain Entity Framework Core entity classes with no behaviour of their own, compiled with
 * nullable annotations disabled so reference-typed properties may hold null without warnings.
 * Records refer to each other only through plain string or Guid values such as ProductId,
 * ImportId, PairingId and ApplyId, with no navigation properties, so any link between tables is
 * kept by matching values in the code that reads and writes them. Several classes keep JSON
 * snapshots as text (before-state, settings, summaries, scopes), and their defaults are "{}" or
 * "[]" so a new instance already holds valid JSON.
 */
#nullable disable

using Microsoft.EntityFrameworkCore;

namespace LorbeZo.Local.Infrastructure.Data;

/// <summary>
/// Alias dawnego ID produktu. Po scaleniu pozycja cennika zostaje pod jednym ID,
/// a alias przenosi odwołania do starego ID na ocalały wiersz.
/// </summary>
public sealed class ProductIdAlias
{
    public string AliasId { get; set; } = ""; // stary ID — PK
    public string ProductId { get; set; } = "";  // ocalałe ID z cennika
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Title, ClientId, InvestmentName, InvestmentAddress and ValidUntil have no initializer and start
/// null, while CustomerName and ContentHash start empty and Currency starts as PLN.
/// </summary>
public sealed class OfferIndexEntry
{
    public string OfferId { get; set; } = "";
    public string Number { get; set; } = "";
    public string Title { get; set; }
    public LorbeZo.Local.Core.Offers.OfferType OfferType { get; set; }
    public LorbeZo.Local.Core.Offers.OfferStatus Status { get; set; }
    public bool Archived { get; set; }
    public string CustomerName { get; set; } = "";
    public string ClientId { get; set; }
    public string InvestmentName { get; set; }
    public string InvestmentAddress { get; set; }
    public string Currency { get; set; } = "PLN";
    public decimal NetTotal { get; set; }
    public decimal GrossTotal { get; set; }
    public DateOnly? ValidUntil { get; set; }
    public int Revision { get; set; }
    public string ContentHash { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// One row is the unit cost of one offer line at one revision; OfferCostRepository.GetAsync picks,
/// per LineId, the row with the highest Revision not above the requested one and not below the
/// newest OfferCostSnapshot marker.
/// </summary>
public sealed class OfferCostEntry
{
    public long Id { get; set; }
    public string OfferId { get; set; } = "";
    public int Revision { get; set; }
    public string LineId { get; set; } = "";
    public decimal UnitCost { get; set; }
    public string Source { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// The class only stores Last for a Prefix and Year pair and has no increment logic, so callers
/// must read and write Last themselves; a new instance uses the prefix OF until another is set.
/// </summary>
public sealed class NumberSequence
{
    public string Prefix { get; set; } = "OF";
    public int Year { get; set; }
    public int Last { get; set; }
}

public sealed class CatalogImportEntry
{
    public string Id { get; set; } = "";
    public int Number { get; set; }
    public string FileName { get; set; } = "";
    public long SizeBytes { get; set; }
    public string FileSha256 { get; set; } = "";
    public string Supplier { get; set; }
    public LorbeZo.Local.Core.Imports.CatalogImportStatus Status { get; set; }
    public string SettingsJson { get; set; }
    public string SummaryJson { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// AppliedAt and UndoneAt stay null until a value is assigned, which lets a row carry a
    /// creation time alone.
    /// </summary>
    public DateTime? AppliedAt { get; set; }
    public DateTime? UndoneAt { get; set; }
}

public sealed class CatalogImportChange
{
    public long Id { get; set; }
    public string ImportId { get; set; } = "";
    public string ProductId { get; set; } = "";
    public ImportChangeKind Kind { get; set; }
    public int Row { get; set; }
    public int VersionAfter { get; set; }
    /// <summary>
    /// BeforeJson has no initializer, unlike ImportId and ProductId, so a row built without it
    /// keeps null there.
    /// </summary>
    public string BeforeJson { get; set; }
}

public sealed class ImportMappingEntry
{
    public string SupplierKey { get; set; } = "";
    public string Supplier { get; set; } = "";
    public string SettingsJson { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}

public sealed class ProductCodeAlias
{
    public string Code { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string MergeId { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class DuplicateDecisionEntry
{
    public string PairKey { get; set; } = "";
    public DuplicateDecision Decision { get; set; }
    public int VersionA { get; set; }
    public int VersionB { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class ProductMergeEntry
{
    public string Id { get; set; } = "";
    public string TargetId { get; set; } = "";
    public string SourceId { get; set; } = "";
    public string SourceName { get; set; } = "";
    public string TargetBeforeJson { get; set; } = "";
    public string SourceJson { get; set; } = "";
    /// <summary>
    /// Defaults to an empty JSON array, so a merge that moved no aliases still stores parseable
    /// JSON.
    /// </summary>
    public string RetargetedAliasesJson { get; set; } = "[]";
    public int TargetVersionAfter { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UndoneAt { get; set; }
}

/// <summary>
/// Confirmation is held as three separate flags (InitiatedByMe, ConfirmedByMe, ConfirmedByPeer)
/// plus the Status value, and the peer key PEM strings, fingerprint and SAS code start null;
/// Relationship defaults to PhonePdaOffice when not set.
/// </summary>
public sealed class PairedPeerEntry
{
    public Guid PairingId { get; set; }
    public string PeerActivationId { get; set; } = "";
    public string PeerInstallationId { get; set; } = "";
    public string PeerDeviceName { get; set; } = "";
    public LorbeZo.Contracts.Sync.DevicePlatform PeerPlatform { get; set; }
    public LorbeZo.Contracts.Sync.PairingRelationship Relationship { get; set; } =
        LorbeZo.Contracts.Sync.PairingRelationship.PhonePdaOffice;
    public LorbeZo.Contracts.Sync.PairingStatus Status { get; set; }
    public bool InitiatedByMe { get; set; }
    public bool ConfirmedByMe { get; set; }
    public bool ConfirmedByPeer { get; set; }
    public string PeerSigningPublicKeyPem { get; set; }
    public string PeerKeyAgreementPublicKeyPem { get; set; }
    public string PeerFingerprint { get; set; }
    public string SasCode { get; set; }
    /// <summary>Zakres mojego wychodzącego eksportu (JSON).</summary>
    public string MyOutboundScopeJson { get; set; } = "{}";
    /// <summary>Zakres wychodzącego eksportu drugiej strony (JSON).</summary>
    public string PeerOutboundScopeJson { get; set; } = "{}";
    public DateTime CreatedAt { get; set; }
    public DateTime? ConfirmedAt { get; set; }
    public DateTime? LastSyncedAt { get; set; }
    public string LastKnownLanEndpoint { get; set; }
}

public sealed class SyncInboxEntry
{
    public string EnvelopeId { get; set; } = "";
    public Guid PairingId { get; set; }
    public string SenderInstallationId { get; set; } = "";
    public string SenderDeviceName { get; set; } = "";
    public LorbeZo.Contracts.Sync.DevicePlatform SenderPlatform { get; set; }
    /// <summary>
    /// A new inbox row reports Lan as its transport unless another value is assigned.
    /// </summary>
    public string Transport { get; set; } = "Lan";
    public SyncPackageStatus Status { get; set; }
    /// <summary>Podsumowanie paczki jako JSON.</summary>
    public string SummaryJson { get; set; } = "{}";
    /// <summary>Ścieżka paczki na dysku.</summary>
    public string EnvelopePath { get; set; } = "";
    public DateTime ReceivedAt { get; set; }
    public DateTime? AppliedAt { get; set; }
    /// <summary>
    /// ApplyId is a plain nullable string, so any link to a SyncApplyEntry rests only on matching
    /// the value of its Id.
    /// </summary>
    public string ApplyId { get; set; }
}

public sealed class SyncOutboxEntry
{
    public string EnvelopeId { get; set; } = "";
    public Guid PairingId { get; set; }
    public string RecipientInstallationId { get; set; } = "";
    public string RecipientDeviceName { get; set; } = "";
    public SyncOutboxStatus Status { get; set; }
    public string EnvelopePath { get; set; } = "";
    public string SummaryJson { get; set; } = "{}";
    public DateTime CreatedAt { get; set; }
    public DateTime? DeliveredAt { get; set; }
    public string DeliveryTransport { get; set; }
}

public sealed class SyncApplyEntry
{
    public string Id { get; set; } = "";
    public Guid PairingId { get; set; }
    public string EnvelopeId { get; set; } = "";
    public string SenderDeviceName { get; set; } = "";
    public string SummaryJson { get; set; } = "{}";
    public bool AutoApplied { get; set; }
    public DateTime AppliedAt { get; set; }
    public DateTime? UndoneAt { get; set; }
}

/// <summary>
/// Uses the same ImportChangeKind enum as CatalogImportChange, and the two nullable before-state
/// fields start null when not assigned.
/// </summary>
public sealed class SyncApplyChange
{
    public long Id { get; set; }
    public string ApplyId { get; set; } = "";
    public string EntityType { get; set; } = "";
    public string EntityId { get; set; } = "";
    public ImportChangeKind Kind { get; set; }
    public int VersionAfter { get; set; }
    public string BeforeJson { get; set; }
    public string BeforeFileMarkdown { get; set; }
}
