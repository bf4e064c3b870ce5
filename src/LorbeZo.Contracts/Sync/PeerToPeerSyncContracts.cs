/*
 * Immutable records for pairing-scope updates, pairing revocation, and sending and polling peer
 * signals, plus the signal record itself. Every request record starts with the same activation,
 * device-credential and installation string fields.
 */
using System;

namespace LorbeZo.Contracts.Sync;


/// <summary>
/// Relationship is nullable, so a scope update can be sent without one, while OutboundScope is
/// always required.
/// </summary>
public sealed record UpdatePairingScopeServerRequest(
    string ActivationId,
    string DeviceCredential,
    string InstallationId,
    PairingRelationship? Relationship,
    SyncScopePolicyDto OutboundScope);

public sealed record RevokePairingServerRequest(
    string ActivationId,
    string DeviceCredential,
    string InstallationId);


// ── Signaling ─────────────────────────────────────────────────────────────────

public sealed record SendSignalServerRequest(
    string ActivationId,
    string DeviceCredential,
    string InstallationId,
    Guid PairingId,
    string TargetInstallationId,
    string SignalType,
    string PayloadJson);

/// <summary>
/// Carries only the three shared caller fields, with no pairing or target filter, unlike the send
/// request.
/// </summary>
public sealed record PollSignalsServerRequest(
    string ActivationId,
    string DeviceCredential,
    string InstallationId);

public sealed record PeerSignalDto(
    Guid Id,
    Guid PairingId,
    string SenderInstallationId,
    string SenderDeviceName,
    string SignalType,
    string PayloadJson,
    DateTimeOffset SentAt);
