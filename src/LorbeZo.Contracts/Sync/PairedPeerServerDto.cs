namespace LorbeZo.Contracts.Sync;

/// <summary>
/// Projection of a pairing the caller is part of: peer name + platform,
/// status, both sides' confirmation flags, the SAS code, and each side's
/// outbound scope.
/// </summary>
public sealed record PairedPeerServerDto(
    Guid PairingId,
    string PeerActivationId,
    string PeerInstallationId,
    string PeerDeviceName,
    DevicePlatform PeerPlatform,
    PairingRelationship Relationship,
    PairingStatus Status,
    bool InitiatedByMe,
    bool ConfirmedByMe,
    bool ConfirmedByPeer,
    SyncScopePolicyDto MyOutboundScope,
    SyncScopePolicyDto PeerOutboundScope,
    DevicePublicKeysDto? PeerPublicKeys,
    string? SasCode,
    DateTime CreatedAt,
    DateTime? ConfirmedAt);
