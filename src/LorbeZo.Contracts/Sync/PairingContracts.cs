/*
 * Immutable records for device pairing, each request naming the caller by activation id, device
 * credential and installation id. They cover pairing with a named target activation, creating and
 * claiming invites, and confirming with a SAS code.
 */
namespace LorbeZo.Contracts.Sync;

/// <summary>
/// PublicKeys defaults to null, so callers may omit keys.
/// </summary>
public sealed record RequestSameLicensePairingRequest(
	string ActivationId,
	string DeviceCredential,
	string InstallationId,
	string TargetActivationId,
	PairingRelationship Relationship,
	SyncScopePolicyDto OutboundScope,
	DevicePublicKeysDto? PublicKeys = null);

public sealed record CreatePairingInviteRequest(
	string ActivationId,
	string DeviceCredential,
	string InstallationId,
	PairingRelationship Relationship,
	SyncScopePolicyDto OutboundScope,
	DevicePublicKeysDto? PublicKeys = null);

public sealed record CreatePairingInviteResponse(Guid InviteId, string InviteCode, string QrPayload, DateTimeOffset ExpiresAt);

public sealed record ClaimPairingInviteRequest(
	string ActivationId,
	string DeviceCredential,
	string InstallationId,
	string InviteCode,
	SyncScopePolicyDto OutboundScope,
	DevicePublicKeysDto? PublicKeys = null);

/// <summary>
/// Unlike the other requests, OutboundScope is optional here and defaults to null.
/// </summary>
public sealed record ConfirmPairingServerRequest(
	string ActivationId,
	string DeviceCredential,
	string InstallationId,
	string SasCode,
	SyncScopePolicyDto? OutboundScope = null);
