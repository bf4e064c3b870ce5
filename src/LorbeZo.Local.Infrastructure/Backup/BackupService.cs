/*
 * Writes a zip backup of the app data. The zip holds a SQLite online-backup copy of the database,
 * every document file except temporary ones, and a JSON manifest with the format, app version, UTC
 * time, last applied migration and offer file count. Everything is built in a fresh temp folder
 * and then moved over the target path. The temp folder is removed whether or not the backup
 * succeeded.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using LorbeZo.Local.Core;
using LorbeZo.Local.Infrastructure.Data;
using LorbeZo.Local.Infrastructure.Storage;
using System.IO.Compression;
using System.Text.Json;

namespace LorbeZo.Local.Infrastructure.Backup;

public sealed class BackupService(DataPaths paths, IDbContextFactory<LorbeZoDbContext> factory, TimeProvider clock)
{
    public const int Format = 1;
    public const string DatabaseEntry = "database/lorbezo.db";
    public const string DocumentsPrefix = "documents/";
    public const string ManifestEntry = "manifest.json";

    public async Task<BackupManifest> CreateAsync(string zipPath, CancellationToken cancellationToken)
    {
        // A unique folder per call keeps concurrent backups from sharing files.
        string work = Path.Combine(Path.GetTempPath(), "lorbezo-backup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            string databaseCopy = Path.Combine(work, "lorbezo.db");
            // BackupDatabase copies a consistent snapshot of the live database. Pooling is off for
            // the copy so its file is not held open when the work folder is deleted.
            using (var source = new SqliteConnection(paths.ConnectionString))
            using (var target = new SqliteConnection($"Data Source={databaseCopy};Pooling=False"))
            { source.Open(); source.BackupDatabase(target); }

            string? migration;
            await using (LorbeZoDbContext db = await factory.CreateDbContextAsync(cancellationToken))
                migration = (await db.Database.GetAppliedMigrationsAsync(cancellationToken)).LastOrDefault();
            // Offers are counted by their fixed file name anywhere under the offers root, and a
            // missing root counts as 0.
            int offers = Directory.Exists(paths.OffersRoot) ? Directory.EnumerateFiles(paths.OffersRoot, FileOfferRepository.OfferFileName, SearchOption.AllDirectories).Count() : 0;
            var manifest = new BackupManifest(Format, AppInfo.Version, clock.GetUtcNow().UtcDateTime, migration, offers);
            string tempZip = Path.Combine(work, "backup.zip");
            using (ZipArchive zip = ZipFile.Open(tempZip, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(databaseCopy, DatabaseEntry, CompressionLevel.Optimal);
                if (Directory.Exists(paths.DocumentsRoot))
                    foreach (string file in Directory.EnumerateFiles(paths.DocumentsRoot, "*", SearchOption.AllDirectories))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Paths containing the temporary marker are skipped so partly written
                        // files do not enter the backup.
                        if (file.Contains(AtomicFile.TempMarker, StringComparison.Ordinal)) continue;
                        // Entry names use forward slashes, so a\b.pdf becomes documents/a/b.pdf.
                        string relative = Path.GetRelativePath(paths.DocumentsRoot, file).Replace('\\', '/');
                        zip.CreateEntryFromFile(file, DocumentsPrefix + relative, CompressionLevel.Optimal);
                    }
                ZipArchiveEntry entry = zip.CreateEntry(ManifestEntry);
                await using var stream = entry.Open();
                await JsonSerializer.SerializeAsync(stream, manifest, new JsonSerializerOptions { WriteIndented = true }, cancellationToken);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipPath))!);
            // The move happens only after the archive is closed, so the target is replaced by a
            // complete file. An existing file at zipPath is overwritten.
            File.Move(tempZip, zipPath, overwrite: true);
            return manifest;
        }
        finally
        {
            // Clearing the pools releases any pooled handles before the work folder is deleted.
            SqliteConnection.ClearAllPools();
            if (Directory.Exists(work)) Directory.Delete(work, recursive: true);
        }
    }
}
