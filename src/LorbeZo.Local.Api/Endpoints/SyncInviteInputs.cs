/*
 * Immutable records group the values for creating a sync invite and for claiming one.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using LorbeZo.Contracts.Sync;
using LorbeZo.Local.Api.Contracts;

namespace LorbeZo.Local.Api.Endpoints;

public sealed record CreateSyncInviteInput(
    PairingRelationship Relationship,
    SyncScopePolicyDto OutboundScope);

/// <summary>
/// Nothing here checks the invite code's format; it is kept as a plain string.
/// </summary>
public sealed record ClaimSyncInviteInput(
    string InviteCode,
    SyncScopePolicyDto OutboundScope);
