/*
 * Immutable input records for the sync endpoints, with nullable members that callers may leave
 * unset.
 */
using LorbeZo.Contracts.Sync;
using LorbeZo.Local.Core.Sync;

namespace LorbeZo.Local.Api.Endpoints;

public sealed record UpdateSyncScopeInput(
    PairingRelationship? Relationship,
    SyncScopePolicyDto? OutboundScope);

public sealed record PushSyncPackageInput(
    SyncScopePolicyDto? OverrideScope = null);

/// <summary>
/// Blobs defaults to null, so a capture can carry only the draft.
/// </summary>
public sealed record MobileFieldCaptureInput(
    MobileFieldDraftDto Draft,
    IReadOnlyDictionary<string, string>? Blobs = null);
