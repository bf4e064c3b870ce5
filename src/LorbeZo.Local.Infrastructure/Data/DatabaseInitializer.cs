using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Infrastructure.Storage;

namespace LorbeZo.Local.Infrastructure.Data;

/// <summary>Raised when a database was written by a newer version of the app. The data is never
/// opened or migrated in that case.</summary>
public sealed class UnsupportedDatabaseVersionException : Exception
{
    /// <summary>
    /// UnknownMigrations lists applied migration ids that this build does not contain.
    /// </summary>
    public UnsupportedDatabaseVersionException(IReadOnlyList<string> unknownMigrations)
        : base("Baza danych pochodzi z nowszej wersji Ofertify. Zaktualizuj aplikację — starsza wersja nie otworzy "
               + "tych danych, aby ich nie uszkodzić.")
    {
        UnknownMigrations = unknownMigrations;
    }

    public IReadOnlyList<string> UnknownMigrations { get; }
}

/// <summary>
/// Runs EF Core migrations on startup, backs up the database before applying new ones, and rebuilds
/// the derived offer index when it is empty while offer data exists.
/// </summary>
public sealed class DatabaseInitializer
{
    private readonly IDbContextFactory<LorbeZoDbContext> _factory;
    private readonly DataPaths _paths;
    private readonly IOfferRepository _offers;
    private readonly IOfferIndex _index;
    private readonly TimeProvider _clock;
    private readonly ILogger<DatabaseInitializer> _logger;
    private readonly IOfferRecovery _recovery;

    public DatabaseInitializer(
        IDbContextFactory<LorbeZoDbContext> factory,
        DataPaths paths,
        IOfferRepository offers,
        IOfferIndex index,
        TimeProvider clock,
        ILogger<DatabaseInitializer> logger,
        IOfferRecovery recovery)
    {
        _factory = factory;
        _paths = paths;
        _offers = offers;
        _index = index;
        _clock = clock;
        _logger = logger;
        _recovery = recovery;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_paths.AppDataRoot);
        Directory.CreateDirectory(_paths.OffersRoot);

        // Leftover temp files are removed before recovery and the index check read the offer
        // folders.
        var cleanedTempFiles = AtomicFile.CleanupStaleTempFiles(_paths.OffersRoot);
        if (cleanedTempFiles > 0)
        {
            _logger.LogWarning("Removed {Count} temporary files left by an interrupted save", cleanedTempFiles);
        }

        // Decide up-front whether migrations are pending, so we can back up first.
        // A database written by a newer version must not be opened or migrated at all.
        await using (var db = await _factory.CreateDbContextAsync(cancellationToken))
        {
            var known = db.Database.GetMigrations().ToHashSet(StringComparer.Ordinal);
            var applied = (await db.Database.GetAppliedMigrationsAsync(cancellationToken)).ToList();
            var unknown = applied.Where(m => !known.Contains(m)).ToList();
            if (unknown.Count > 0)
            {
                throw new UnsupportedDatabaseVersionException(unknown);
            }

            var pending = (await db.Database.GetPendingMigrationsAsync(cancellationToken)).ToList();
            // A brand-new database has no applied migrations and nothing worth backing up.
            if (pending.Count > 0 && applied.Count > 0)
            {
                // The file name carries a UTC timestamp to the second plus the last applied
                // migration id.
                var backup = BackupBeforeMigration(applied[^1]);
                _logger.LogInformation("Database backed up to {Backup} before applying {Count} migration(s)", backup, pending.Count);
            }

            await db.Database.MigrateAsync(cancellationToken);
            // WAL mode is stored in the database file, so setting it after migrating keeps it for
            // later connections.
            await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;", cancellationToken);
        }

        // Runs before the emptiness check, so a rebuild sees recovered offers.
        await _recovery.RecoverAsync(null, cancellationToken);

        // Rebuild the search index when it is empty but offer data exists.
        await using (var db = await _factory.CreateDbContextAsync(cancellationToken))
        {
            // A rebuild happens only when the index has no rows and at least one offer directory
            // exists.
            var indexEmpty = !await db.OfferIndex.AnyAsync(cancellationToken);
            var dataPresent = Directory.EnumerateDirectories(_paths.OffersRoot).Any();
            if (!indexEmpty || !dataPresent)
            {
                return;
            }
        }

        var result = await _index.RebuildAsync(_offers, cancellationToken);
        _logger.LogInformation("Offer index rebuilt: {Indexed} offers, {Errors} errors", result.Indexed, result.Errors.Count);
    }

    private string BackupBeforeMigration(string lastApplied)
    {
        Directory.CreateDirectory(_paths.BackupsRoot);
        var stamp = _clock.GetUtcNow().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var target = Path.Combine(_paths.BackupsRoot, $"pre-migration-{stamp}-{lastApplied}.db");
        using var source = new SqliteConnection(_paths.ConnectionString);
        using var destination = new SqliteConnection($"Data Source={target}");
        source.Open();
        // The SQLite online backup API copies a consistent snapshot of the live database into the
        // target file.
        source.BackupDatabase(destination);
        return target;
    }
}
