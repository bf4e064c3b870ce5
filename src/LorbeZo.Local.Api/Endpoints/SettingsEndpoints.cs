using LorbeZo.Local.Api.Licensing;
using LorbeZo.Local.Core.App;
using LorbeZo.Local.Infrastructure.Backup;
using LorbeZo.Local.Infrastructure.Data;
using LorbeZo.Local.Infrastructure.Settings;

namespace LorbeZo.Local.Api.Endpoints;

/// <summary>
/// Routes operating the app around its data rather than inside it: how offer
/// numbers are composed, where the automatic copies land, which folder holds
/// the documents, and how an update moves in.
/// </summary>
internal static class SettingsEndpoints
{
    /// <summary>
    /// Registers the settings, backup, documents-folder, system and update routes. Routes not
    /// marked AllowWhenReadOnly are refused by the write guard while the app is read-only.
    /// </summary>
    public static void MapSettingsEndpoints(this WebApplication app)
    {
        // Offer numbering.
        var numbering = app.MapGroup("/api/settings/offer-numbering").WithTags("Settings");
        // The time comes from the injected TimeProvider rather than the system clock, so reading,
        // saving and previewing the numbering all use one replaceable time source.
        numbering.MapGet("", (OfferNumberGenerator generator, TimeProvider clock, CancellationToken ct)
            => generator.GetAsync(clock.GetUtcNow().UtcDateTime, ct)).WithName("getOfferNumbering");
        numbering.MapPut("", (OfferNumberingInput request, OfferNumberGenerator generator, TimeProvider clock,
                CancellationToken ct)
            => generator.SaveAsync(clock.GetUtcNow().UtcDateTime, request, ct)).WithName("saveOfferNumbering");

        // Previewing a format changes nothing, so it is exempt from the write guard.
        numbering.MapPost("/preview", (OfferNumberingInput request, OfferNumberGenerator generator, TimeProvider clock,
                CancellationToken ct)
            => generator.PreviewAsync(clock.GetUtcNow().UtcDateTime, request, ct))
            .WithName("previewOfferNumbering").AllowWhenReadOnly();

        // Backups.
        var backups = app.MapGroup("/api/backups").WithTags("Settings");

        backups.MapGet("", (BackupManager manager, AppSettingsStore settings) => Overview(manager, settings))
               .WithName("getBackups");

        // Taking a manual copy only adds a file and leaves the offer data untouched, which is why
        // it stays open while read-only.
        backups.MapPost("", async (BackupManager manager, CancellationToken ct) =>
        {
            var file = await manager.CreateAsync(BackupKind.Manual, ct);
            return ToDto(file);
        }).WithName("createBackup").AllowWhenReadOnly();

        backups.MapPut("/settings", (BackupSettingsRequest request, BackupManager manager, AppSettingsStore settings) =>
        {
            // Only non-empty folders are checked. A relative path such as "kopie" or a
            // drive-relative one such as "D:kopie" is refused. Null, empty or whitespace falls
            // through and resets to the standard folder.
            if (request.Folder is { Length: > 0 } folder && !Path.IsPathFullyQualified(folder))
                return Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["folder"] = ["Podaj pełną ścieżkę folderu na kopie."]
                });

            // GetFullPath normalises the input first. For example, "C:\Users\a\..\b" becomes
            // "C:\Users\b" before it is compared case-insensitively with the standard folder.
            settings.Update(s => s with
            {
                AutoBackup = request.AutoBackup,
                // Remembering the standard folder as an override would leave a stale
                // absolute path that no longer moves with LocalAppData.
                BackupFolder = string.IsNullOrWhiteSpace(request.Folder)
                               || string.Equals(Path.GetFullPath(request.Folder), manager.DefaultFolder,
                                                StringComparison.OrdinalIgnoreCase)
                               ? null
                               : Path.GetFullPath(request.Folder)
            });
            // The overview is rebuilt after the update, so the response shows the folder and
            // switch as they are now stored.
            return Results.Ok(Overview(manager, settings));
        }).WithName("saveBackupSettings").Produces<BackupOverviewDto>().AllowWhenReadOnly();

        // Not open while read-only. Only BackupException becomes a 400 under "path"; any other
        // failure propagates.
        backups.MapPost("/restore", async (RestoreRequest request, BackupManager manager, CancellationToken ct) =>
        {
            try
            {
                // The copy is only staged here; the data is swapped in after the next restart.
                var file = await manager.StageRestoreAsync(request.Path, ct);
                return Results.Ok(new RestartRequiredDto(true,
                    $"Kopia z {file.CreatedAt.ToLocalTime():dd.MM.yyyy, HH:mm} zostanie przywrócona po ponownym uruchomieniu. " +
                    "Obecne dane zapisano jako kopię bezpieczeństwa."));
            }
            catch (BackupException e)
            {
                return Results.ValidationProblem(new Dictionary<string, string[]> { ["path"] = [e.Message] });
            }
        }).WithName("restoreBackup").Produces<RestartRequiredDto>();

        // Deliberately open while read-only: being unable to change anything is
        // precisely when the owner may want to undo a pending restore and keep
        // working with the data that is already there.
        backups.MapPost("/restore/cancel", (BackupManager manager, AppSettingsStore settings) =>
        {
            // The fresh overview lets the client see that the pending restore is gone.
            manager.CancelRestore();
            return Overview(manager, settings);
        }).WithName("cancelRestore").AllowWhenReadOnly();

        // Documents folder.
        var documents = app.MapGroup("/api/settings/documents").WithTags("Settings");

        documents.MapGet("", (DocumentsLocation location, AppSettingsStore settings) => Location(location, settings))
                 .WithName("getDocumentsLocation");

        // The move copies files into the new folder but leaves the old one in place. If the target
        // already holds data, that data is used instead of copying.
        documents.MapPut("", (DocumentsLocationRequest request, DocumentsLocation location) =>
        {
            try
            {
                var move = location.MoveTo(request.Path);
                var note = move.UsedExistingData
                    ? "W folderze są już dane Ofertify — zostaną użyte."
                    : $"Skopiowano {move.CopiedFiles} plików; poprzedni folder zostaje bez zmian.";
                return Results.Ok(new RestartRequiredDto(true,
                    $"Nowa lokalizacja zadziała po ponownym uruchomieniu. {note}"));
            }
            catch (DocumentsLocationException e)
            {
                return Results.ValidationProblem(new Dictionary<string, string[]> { ["path"] = [e.Message] });
            }
        }).WithName("moveDocuments").Produces<RestartRequiredDto>();

        // App-level: folder picking and restart.
        var system = app.MapGroup("/api/system").WithTags("Settings");

        // Opens the folder dialog of the desktop host; without one the path is
        // typed by hand.
        system.MapPost("/pick-folder", (PickFolderRequest request, IServiceProvider services) =>
            {
                // Resolved optionally because a host without a desktop shell registers no
                // IAppHost. In that case the route answers 501 instead of failing to bind.
                var host = services.GetService<IAppHost>();
                if (host is null)
                    return Results.Problem(statusCode: StatusCodes.Status501NotImplemented, detail: "Wybór folderu działa w aplikacji desktopowej. Wpisz ścieżkę ręcznie.");
                return Results.Ok(new PickedFolderDto(host.PickFolder(request.Title, request.InitialPath)));
            })
            .WithName("pickFolder").Produces<PickedFolderDto>().AllowWhenReadOnly();

        // Restarts the process so a staged restore or a moved documents folder
        // takes effect. Open while read-only, because undoing pending work means
        // asking for a restart.
        system.MapPost("/restart", (IServiceProvider services) =>
            {
                var host = services.GetService<IAppHost>();
                if (host is null)
                    return Results.Problem(statusCode: StatusCodes.Status501NotImplemented, detail: "Uruchom aplikację ponownie ręcznie.");
                host.Restart();
                return Results.Accepted();
            })
            .WithName("restartApp").AllowWhenReadOnly();

        // Updates.
        var updates = app.MapGroup("/api/updates").WithTags("Settings");

        updates.MapGet("", (IUpdateService service) => service.Status()).WithName("getUpdates");

        updates.MapPost("/check", (IUpdateService service, CancellationToken ct) => service.CheckAsync(ct))
               .WithName("checkUpdates").AllowWhenReadOnly();

        updates.MapPost("/download", (IUpdateService service, CancellationToken ct) => service.DownloadAsync(ct))
               .WithName("downloadUpdate").AllowWhenReadOnly();

        // Takes a backup first: an update must never be the reason the owner
        // could not get back to yesterday's prices.
        updates.MapPost("/apply", async (IUpdateService service, BackupManager backupManager, CancellationToken ct) =>
        {
            // Checked before the backup, so no backup is taken when there is nothing to apply.
            if (!service.Status().Downloaded)
                return Results.Problem(statusCode: StatusCodes.Status409Conflict, detail: "Najpierw pobierz aktualizację.");
            // Awaited before applying. If the backup throws, the exception propagates and the
            // update is not applied.
            await backupManager.CreateAsync(BackupKind.BeforeChange, ct);
            service.ApplyAndRestart(null);
            return Results.Accepted();
        }).WithName("applyUpdate").AllowWhenReadOnly();
    }

    private static BackupOverviewDto Overview(BackupManager manager, AppSettingsStore settings)
    {
        var settingsNow = settings.Load();
        return new BackupOverviewDto(settingsNow.AutoBackup, manager.Folder, manager.DefaultFolder,
            settingsNow.PendingRestore, manager.List().Select(ToDto).ToList());
    }

    private static BackupDto ToDto(BackupFile b)
        => new(b.Path, b.FileName, b.Kind, b.CreatedAt, b.SizeBytes, b.OfferCount, b.AppVersion);

    /// <summary>
    /// Both paths are normalised and trailing separators are trimmed, so "C:\Docs\" and "c:\docs"
    /// count as the same folder. A stored root is reported as pending only while it differs from
    /// the folder in use, which means a move is waiting for a restart.
    /// </summary>
    private static DocumentsLocationDto Location(DocumentsLocation location, AppSettingsStore settings)
    {
        static string Normalize(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        var current = Normalize(location.Current);
        var pending = settings.Load().DocumentsRoot;
        return new DocumentsLocationDto(
            location.Current,
            location.Default,
            string.Equals(current, Normalize(location.Default), StringComparison.OrdinalIgnoreCase),
            pending is not null && !string.Equals(Normalize(pending), current, StringComparison.OrdinalIgnoreCase) ? pending : null);
    }
}

/// <summary>Title and starting folder for the folder dialog.</summary>
public sealed record PickFolderRequest(string? Title, string? InitialPath);
