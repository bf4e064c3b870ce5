/*
 * Keeps backups as zip archives in a folder chosen in the settings. List reads each archive's
 * manifest. CreateAsync writes a timestamped archive through the backup service and prunes old
 * automatic copies, and CreateAutomaticIfDueAsync uses the newest copy to decide whether one is
 * due. Restoring takes two steps: StageRestoreAsync validates a copy, writes a safety copy and
 * stores its path in the settings. The static ApplyPendingRestore then unpacks that copy over the
 * documents folder and the database file. The settings' PendingRestore value is the only state
 * passed between the two steps.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using LorbeZo.Local.Infrastructure.Data;
using LorbeZo.Local.Infrastructure.Settings;

namespace LorbeZo.Local.Infrastructure.Backup;

/// <summary>A copy is a single <c>.zip</c> file: moving to another computer is moving one file.</summary>
public sealed record BackupFile(
    string Path,
    string FileName,
    BackupKind Kind,
    DateTime CreatedAt,
    long SizeBytes,
    int OfferCount,
    string AppVersion);

public sealed class BackupException(string message) : Exception(message);

/// <summary>Copying, restoring and the backup folder.</summary>
public sealed class BackupManager(
    DataPaths paths,
    AppSettingsStore settings,
    BackupService backups,
    IDbContextFactory<LorbeZoDbContext> factory,
    TimeProvider clock,
    ILogger<BackupManager> logger)
{
    private const string Prefix = "Ofertify-kopia-";
    // copies written by the previous product name
    private static readonly string[] Prefixes = [Prefix, "LorbeZo-kopia-"];
    /// <summary>
    /// Number of automatic copies left after each automatic copy is written; CreateAsync prunes
    /// only the Automatic kind, so manual and safety copies are not deleted here.
    /// </summary>
    private const int KeepAutomatic = 10;

    /// <summary>Default backup folder inside the data folder.</summary>
    public string DefaultFolder => paths.BackupsRoot;

    /// <summary>The custom folder from the settings, or the default one.</summary>
    public string Folder => settings.Load().BackupFolder ?? paths.BackupsRoot;

    /// <summary>
    /// Newest first by manifest time, covering both prefixes; an archive that fails to open or
    /// lacks a manifest or database entry is skipped because Read returns null for it.
    /// </summary>
    public IReadOnlyList<BackupFile> List()
    {
        var folder = Folder;
        if (!Directory.Exists(folder))
        {
            return [];
        }

        return Prefixes
            .SelectMany(prefix => Directory.EnumerateFiles(folder, $"{prefix}*.zip"))
            .Select(Read).OfType<BackupFile>()
            .OrderByDescending(b => b.CreatedAt)
            .ToList();
    }

    public async Task<BackupFile> CreateAsync(BackupKind kind, CancellationToken cancellationToken)
    {
        // Local time appears only in the file name; Read takes CreatedAt from the manifest, not
        // from the name.
        var when = clock.GetUtcNow().UtcDateTime;
        var kindPart = kind switch { BackupKind.Automatic => "auto-", BackupKind.Safety => "bezpieczenstwa-", _ => "" };
        var path = System.IO.Path.Combine(Folder, $"{Prefix}{kindPart}{when.ToLocalTime():yyyy-MM-dd_HHmmss}.zip");

        // A custom folder from the settings may not exist yet.
        Directory.CreateDirectory(Folder);
        await backups.CreateAsync(path, cancellationToken);

        // Example: with 11 automatic copies after this write, List returns them newest first,
        // Skip(10) leaves only the oldest and it is deleted; the new copy is among the ten kept.
        if (kind == BackupKind.Automatic)
        {
            foreach (var old in List().Where(b => b.Kind == BackupKind.Automatic).Skip(KeepAutomatic))
            {
                File.Delete(old.Path);
            }
        }

        return Read(path) ?? throw new BackupException("Nie udało się odczytać utworzonej kopii.");
    }

    public async Task<BackupFile?> CreateAutomaticIfDueAsync(CancellationToken cancellationToken)
    {
        var mode = settings.Load().AutoBackup;
        if (mode == AutoBackupMode.Off)
        {
            return null;
        }

        // Any mode other than weekly means one day; in daily mode a newest copy 30 hours old makes
        // a copy due, one 20 hours old does not.
        var interval = mode == AutoBackupMode.WeeklyOnExit ? TimeSpan.FromDays(7) : TimeSpan.FromDays(1);
        // Newest copy of any kind, so a recent manual or safety copy also postpones the automatic
        // one.
        var latest = List().FirstOrDefault();
        if (latest is not null && clock.GetUtcNow().UtcDateTime - latest.CreatedAt < interval)
        {
            return null;
        }

        return await CreateAsync(BackupKind.Automatic, cancellationToken);
    }

    /// <summary>
    /// Recovery points before touching the data. A copy from a NEWER app can pass the
    /// format check — <c>OpenReadWrite</c> creates an empty database with the old schema —
    /// and then the working data would be lost for good.
    /// </summary>
    public async Task<BackupFile> StageRestoreAsync(string path, CancellationToken cancellationToken)
    {
        // A non-null record means the manifest parsed, which is why the second ReadManifest result
        // is used without a null check.
        var backup = Read(path) ?? throw new BackupException("To nie jest kopia zapasowa Ofertify albo plik jest uszkodzony.");
        var manifest = ReadManifest(path);
        if (manifest.Format > BackupService.Format)
        {
            throw new BackupException("Kopię utworzono nowszą wersją Ofertify. Zaktualizuj aplikację, aby ją przywrócić.");
        }

        await using (var context = await factory.CreateDbContextAsync(cancellationToken))
        {
            // A migration name this build does not contain means a newer schema; copies with no
            // migration name skip this check.
            if (manifest.SchemaMigration is { } migration
                && !context.Database.GetMigrations().Contains(migration))
            {
                throw new BackupException("Kopia pochodzi z nowszej wersji Ofertify (nieznana wersja bazy). Zaktualizuj aplikację, aby ją przywrócić.");
            }
        }

        // Written only after both checks pass, so a rejected file creates no extra copy; being of
        // the Safety kind, it is not pruned.
        var safety = await CreateAsync(BackupKind.Safety, cancellationToken);
        logger.LogInformation("Safety copy {Safety} before restoring {Backup}", safety.Path, path);

        settings.Update(s => s with { PendingRestore = System.IO.Path.GetFullPath(path) });
        return backup;
    }

    public void CancelRestore() => settings.Update(s => s with { PendingRestore = null });

    /// <summary>Applies a staged restore at startup: the documents folder first, then the database file.</summary>
    public static string? ApplyPendingRestore(DataPaths paths, AppSettingsStore settings, DateTime now)
    {
        var path = settings.Load().PendingRestore;
        if (path is null)
        {
            return null;
        }

        // Cleared before any work, so if a later step throws, the next start does not attempt the
        // same restore again.
        settings.Update(s => s with { PendingRestore = null });   // once, and not on an error path
        if (!File.Exists(path))
        {
            return null;
        }

        // Pooled SQLite connections can keep the database file open, which would block deleting
        // the WAL/SHM files and replacing the database.
        SqliteConnection.ClearAllPools();

        using var archive = ZipFile.OpenRead(path);
        // Looked up before anything is moved, so a copy without a database throws while the
        // current data is still in place.
        var dbEntry = archive.GetEntry(BackupService.DatabaseEntry) ?? throw new BackupException("Kopia nie zawiera bazy danych.");

        // The current data is moved aside rather than deleted: a documents folder may
        // rightly be in use (in the cloud, a scanner) and a backup must never cost data.
        if (Directory.Exists(paths.DocumentsRoot) && Directory.EnumerateFileSystemEntries(paths.DocumentsRoot).Any())
        {
            // The folder is renamed next to the original with the local minute appended, e.g.
            // Documents becomes Documents (przed przywróceniem <date> <hh-mm>).
            var sidelined = paths.DocumentsRoot.TrimEnd('\\', '/') + " (przed przywróceniem "
                + now.ToLocalTime().ToString("yyyy-MM-dd HH-mm", System.Globalization.CultureInfo.InvariantCulture) + ")";
            Directory.Move(paths.DocumentsRoot, sidelined);
        }

        Directory.CreateDirectory(paths.DocumentsRoot);
        // The trailing separator stops the prefix check from accepting a sibling such as
        // DocumentsOld.
        var root = System.IO.Path.GetFullPath(paths.DocumentsRoot) + System.IO.Path.DirectorySeparatorChar;
        foreach (var entry in archive.Entries.Where(e => e.FullName.StartsWith(BackupService.DocumentsPrefix, StringComparison.Ordinal) && !e.FullName.EndsWith('/')))
        {
            // GetFullPath resolves any .. segments in the entry name, so the check below sees the
            // real target.
            var target = System.IO.Path.GetFullPath(System.IO.Path.Combine(paths.DocumentsRoot, entry.FullName[BackupService.DocumentsPrefix.Length..]));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                continue; // a backup may not write outside the documents folder
            }

            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }

        // WAL/SHM left over from the replaced database would be replayed into it
        foreach (var suffix in new[] { "-wal", "-shm" })
        {
            File.Delete(paths.DatabaseFile + suffix);
        }

        // The entry is written to a side file and then moved over the live file, so the database
        // is replaced only after the whole entry has been extracted.
        var staging = paths.DatabaseFile + ".restore";
        dbEntry.ExtractToFile(staging, overwrite: true);
        File.Move(staging, paths.DatabaseFile, overwrite: true);
        return path;
    }

    private static BackupFile? Read(string path)
    {
        var manifest = ReadManifest(path);
        if (manifest is null)
        {
            return null;
        }

        var name = System.IO.Path.GetFileName(path);
        // Both the current and the previous prefix are recognised.
        var stamp = Prefixes
            .Where(p => name.StartsWith(p, StringComparison.Ordinal))
            .Select(p => name[p.Length..])
            .FirstOrDefault() ?? name;
        // Example: a name like Ofertify-kopia-auto-… gives Automatic, …-bezpieczenstwa-… gives
        // Safety, and any other name, even one with no known prefix, gives Manual.
        var kind = stamp.StartsWith("auto-", StringComparison.Ordinal) ? BackupKind.Automatic
            : stamp.StartsWith("bezpieczenstwa-", StringComparison.Ordinal) ? BackupKind.Safety : BackupKind.Manual;

        // CreatedAt is marked UTC so it compares with the UTC clock in CreateAutomaticIfDueAsync.
        return new BackupFile(
            path, name, kind,
            DateTime.SpecifyKind(manifest.CreatedAt, DateTimeKind.Utc),
            new FileInfo(path).Length, manifest.OfferCount, manifest.AppVersion);
    }

    /// <summary>
    /// Returns null for anything that is not a readable copy: a missing manifest or database entry,
    /// a broken zip, an unreadable file or invalid JSON; other exception types still propagate.
    /// </summary>
    private static BackupManifest? ReadManifest(string path)
    {
        try
        {
            using var archive = ZipFile.OpenRead(path);
            var entry = archive.GetEntry(BackupService.ManifestEntry);
            if (entry is null || archive.GetEntry(BackupService.DatabaseEntry) is null)
            {
                return null;
            }

            using var stream = entry.Open();
            return JsonSerializer.Deserialize<BackupManifest>(stream);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
