/*
 * Immutable records carrying a snapshot of local sync state: this device's identity, keys and
 * settings, inbox and outbox counts, and its peers.
 */
using LorbeZo.Contracts.Sync;

namespace LorbeZo.Local.Infrastructure.Sync;

/// <summary>
/// LanListenPort is nullable, so it can be absent whatever LanDiscoveryEnabled holds.
/// </summary>
public sealed record LocalSyncStatusDto(
    string MyInstallationId,
    string MyDeviceName,
    DevicePublicKeysDto MyPublicKeys,
    string SyncDropFolder,
    bool LanDiscoveryEnabled,
    int? LanListenPort,
    int PendingInboxCount,
    int QueuedOutboxCount,
    IReadOnlyList<PairedPeerLocalDto> Peers,
    IReadOnlyList<SameLicenseDeviceDto> SameLicenseDevices
);

/// <summary>
/// Each side has its own confirmation flag and its own outbound scope.
/// </summary>
public sealed record PairedPeerLocalDto(
    Guid PairingId,
    string? PeerActivationId,
    string PeerInstallationId,
    string? PeerDeviceName,
    DevicePlatform PeerPlatform,
    PairingRelationship Relationship,
    PairingStatus Status,
    bool InitiatedByMe,
    bool ConfirmedByMe,
    bool ConfirmedByPeer,
    SyncScopePolicyDto MyOutboundScope,
    SyncScopePolicyDto PeerOutboundScope,
    DevicePublicKeysDto PeerPublicKeys,
    string SasCode,
    DateTime CreatedAt,
    DateTime? ConfirmedAt,
    DateTime? LastSyncedAt,
    string? LastKnownLanEndpoint
);
