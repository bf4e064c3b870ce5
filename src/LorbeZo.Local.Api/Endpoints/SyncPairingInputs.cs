/*
 * Immutable records carry the inputs for requesting same-license sync, registering a direct peer
 * and confirming a pairing, and they compare by value.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using LorbeZo.Contracts.Sync;
using LorbeZo.Local.Api.Contracts;
using System.Text.Json;

namespace LorbeZo.Local.Api.Endpoints;

public sealed record RequestSameLicenseSyncInput(
    string TargetActivationId,
    PairingRelationship Relationship,
    SyncScopePolicyDto OutboundScope);

/// <summary>
/// PairingId is nullable and LanEndpoint defaults to null, so callers may leave out both.
/// </summary>
public sealed record RegisterDirectSyncPeerInput(
    Guid? PairingId,
    string PeerInstallationId,
    string PeerDeviceName,
    DevicePlatform PeerPlatform,
    PairingRelationship Relationship,
    SyncScopePolicyDto MyOutboundScope,
    SyncScopePolicyDto PeerOutboundScope,
    DevicePublicKeysDto PeerPublicKeys,
    string? LanEndpoint = null);

/// <summary>
/// OutboundScope defaults to null, so only SasCode has to be supplied.
/// </summary>
public sealed record ConfirmSyncPairingInput(string SasCode, SyncScopePolicyDto? OutboundScope = null);
