using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Core.OptionsHandbook;
using LorbeZo.Local.Infrastructure.Migrations;
using LorbeZo.Contracts.Sync;
using LorbeZo.Local.Infrastructure.Sync.Signaling;
using LorbeZo.Local.Core.FileStorage;
using LorbeZo.Local.Core.Projects;
using LorbeZo.Local.Core.Sync;
using LorbeZo.Local.Core.DevicePairing;
using LorbeZo.Local.Infrastructure.Sync.LanDiscovery;
using LorbeZo.Local.Infrastructure.Storage;
using System.Text.Json;

namespace LorbeZo.Local.Api.Endpoints;

public sealed record SyncSettingsInput(
    string? SyncDropFolder,
    bool LanDiscoveryEnabled);
