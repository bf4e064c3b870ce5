/*
 * One immutable record holds sync settings: an optional drop folder, which may be null, and a flag
 * for LAN discovery.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Infrastructure.Migrations;
using LorbeZo.Contracts.Sync;
using LorbeZo.Local.Core.Sync;
using LorbeZo.Local.Infrastructure.Storage;
using System.Text.Json;

namespace LorbeZo.Local.Api.Endpoints;

public sealed record SyncSettingsInput(
    string? SyncDropFolder,
    bool LanDiscoveryEnabled);
