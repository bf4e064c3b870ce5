using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorbeZo.Local.Infrastructure;
using LorbeZo.Local.Infrastructure.Backup;
using LorbeZo.Local.Infrastructure.Data;
using LorbeZo.Local.Infrastructure.Demo;
using LorbeZo.Local.Infrastructure.Settings;

namespace LorbeZo.Local.Api;

/// <summary>
/// Prepares the storage before the server takes requests: a restore staged in the previous session is applied
/// first (nothing has the database open yet), then the database is migrated and recovered, then the demo data
/// is seeded when asked for.
/// </summary>
internal sealed class StorageStartup(
    DataPaths paths,
    AppSettingsStore settings,
    DatabaseInitializer database,
    DemoSeeder demo,
    IOptions<LocalApiOptions> options,
    TimeProvider clock,
    ILogger<StorageStartup> logger) : IHostedService
{
    /// <summary>
    /// The order matters. The restore needs the database closed, and seeding needs the migrated
    /// schema.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Null when no restore was staged.
        var restored = BackupManager.ApplyPendingRestore(paths, settings, clock.GetUtcNow().UtcDateTime);
        if (restored is not null) logger.LogInformation("Restored the backup {Backup}", restored);

        await database.InitializeAsync(cancellationToken);

        // Seeding runs only when enabled, and is logged only when it actually seeded an empty
        // store.
        if (options.Value.SeedDemoData && await demo.SeedIfEmptyAsync(cancellationToken))
            logger.LogInformation("Demo data seeded");
    }

    // Automatic copies on exit are the desktop host's (App.xaml.cs), never the API's alone.
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
