/*
 * Runs the local API end to end through TestApi. Each test starts an instance on its own roots,
 * calls routes over HTTP and checks status codes, JSON bodies, the SQLite file and files on disk.
 * Restart stops an instance and starts a new one on the same root, which is how tests see work
 * that happens only at the next start, such as removing leftover temp files, applying a staged
 * restore or switching the documents folder. CodeAsync pulls the "code" property out of an error
 * body. Query reads the first column of a SQL query straight from the database file, bypassing the
 * API.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LorbeZo.Contracts;
using LorbeZo.Contracts.App;
using LorbeZo.Contracts.Sync;
using LorbeZo.Local.Api;
using LorbeZo.Local.Api.Endpoints;
using LorbeZo.Local.Core.App;
using LorbeZo.Local.Core.Sync;
using LorbeZo.Local.Infrastructure;
using LorbeZo.Local.Infrastructure.Backup;
using LorbeZo.Stubs.LicenseServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace LorbeZo.Tests;

/// <summary>Platform jobs P1-P4, P6-P8: start, session guard, app status, schema, licence, backups, documents folder, updates.</summary>
public sealed class PlatformTests
{
    [Fact]
    public async Task Health_answers_without_a_session_and_other_routes_need_one()
    {
        // await using stops and disposes this instance when the test ends, so tests never share
        // state.
        await using TestApi api = await TestApi.StartAsync();
        using HttpClient bare = new() { BaseAddress = api.BaseAddress };

        HealthResponse health = (await bare.GetFromJsonAsync<HealthResponse>("/api/health", TestApi.Json))!;
        Assert.Equal("ok", health.Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await bare.GetAsync("/api/app/status")).StatusCode);

        // This request goes through api.Client, so it carries the session. The Origin header from
        // another site must still turn it into a 403, so a session alone is not enough.
        HttpRequestMessage foreign = new(HttpMethod.Get, "/api/app/status");
        foreign.Headers.Add("Origin", "http://example.com");
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client.SendAsync(foreign)).StatusCode);
    }

    [Fact]
    public async Task App_status_reports_version_licence_and_ai()
    {
        await using TestApi api = await TestApi.StartAsync();
        // No licence or AI arguments are passed, so the default instance reports a Development
        // licence and unavailable AI. Other tests rely on that default.
        AppStatusResponse status = await api.GetAsync<AppStatusResponse>("/api/app/status");
        Assert.False(string.IsNullOrEmpty(status.Version));
        Assert.Equal(LicenseState.Development, status.LicenseState);
        Assert.Equal(AiState.Unavailable, status.AiState);
    }

    [Fact]
    public async Task First_start_creates_the_schema_and_a_second_start_only_cleans_up()
    {
        // This instance is not under await using because Restart below stops it; only the second
        // instance is disposed.
        TestApi first = await TestApi.StartAsync();
        string database = Path.Combine(first.AppDataRoot, "lorbezo.db");
        // sqlite_master lists every table in the file, so the check only requires the expected
        // names to be among them.
        List<string> tables = Query(database, "SELECT name FROM sqlite_master WHERE type = 'table'");
        foreach (string table in new[] { "products", "clients", "offer_index", "number_sequences", "catalog_imports", "sync_inbox", "product_search" })
            Assert.Contains(table, tables);
        List<string> migrations = Query(database, "SELECT MigrationId FROM __EFMigrationsHistory");
        // A fresh database records exactly one migration. The second start must leave this list
        // unchanged.
        Assert.Single(migrations);

        // A save interrupted by a crash leaves a temp file next to the offer.
        string crashLeft = Path.Combine(first.DocumentsRoot, "Oferty", "OF-1", "offer.md.tmp-0123");
        // The offer folder may not exist yet, so it is created before the leftover temp file is
        // written into it.
        Directory.CreateDirectory(Path.GetDirectoryName(crashLeft)!);
        File.WriteAllText(crashLeft, "częściowy zapis");

        // Restart reuses first.Root, so the second instance opens the same database and documents
        // folder.
        await using TestApi second = await Restart(first);
        Assert.False(File.Exists(crashLeft));
        Assert.Equal(migrations, Query(database, "SELECT MigrationId FROM __EFMigrationsHistory"));
        // A backups folder would appear only if a migration were pending at start. With none
        // pending it must be absent.
        Assert.False(Directory.Exists(Path.Combine(second.AppDataRoot, "backups")), "no pre-migration backup without a pending migration");
    }

    [Fact]
    public async Task Enforced_licence_never_activated_is_read_only_and_the_server_refuses_activation()
    {
        // The licence server is built from an empty collection, and the test expects it to refuse
        // activation with license_refused.
        await using WebApplication server = LicenseServerStandIn.Build([]);
        await server.StartAsync();
        // A null root gives a fresh temporary root. The extra arguments switch licensing to
        // Enforced and point it at the server's first bound URL.
        await using TestApi api = await TestApi.StartAsync(null, "--License:Mode=Enforced", $"--License:ServerUrl={server.Urls.First()}");

        LicenseStatusDto status = await api.GetAsync<LicenseStatusDto>("/api/license");
        // An enforced licence that was never activated reports Broken and CanEdit false.
        Assert.Equal(LicenseState.Broken, status.State);
        Assert.False(status.CanEdit);

        HttpResponseMessage activate = await api.SendAsync(HttpMethod.Post, "/api/license/activate",
            new ActivateLicenseRequest("jan@example.pl", "LZ-7K2Q-ABCD"));
        Assert.Equal(HttpStatusCode.BadRequest, activate.StatusCode);
        Assert.Equal("license_refused", await CodeAsync(activate));

        // Writes are refused by the guard; routes marked AllowWhenReadOnly and reads still answer.
        HttpResponseMessage write = await api.SendAsync(HttpMethod.Put, "/api/settings/documents", new DocumentsLocationRequest("/tmp/x"));
        Assert.Equal(HttpStatusCode.Forbidden, write.StatusCode);
        Assert.Equal("license_read_only", await CodeAsync(write));
        // Renew and release answer normally but leave the state at Broken.
        Assert.Equal(LicenseState.Broken, (await api.SendAsync<LicenseStatusDto>(HttpMethod.Post, "/api/license/renew")).State);
        Assert.Equal(LicenseState.Broken, (await api.SendAsync<LicenseStatusDto>(HttpMethod.Post, "/api/license/release")).State);
        Assert.Equal(HttpStatusCode.OK, (await api.SendAsync(HttpMethod.Post, "/api/backups/restore/cancel")).StatusCode);
        Assert.Equal(LicenseState.Broken, (await api.GetAsync<AppStatusResponse>("/api/app/status")).LicenseState);
        // An install that may not edit takes no peer envelope into its inbox.
        HttpResponseMessage envelope = await api.SendAsync(HttpMethod.Post, "/api/sync/p2p/envelope", new SyncEnvelopeFile(new SyncEnvelopeHeader(
            1, "senv_obcy", Guid.NewGuid(), "obcy", "Telefon", DevicePlatform.Android, "ja", DateTimeOffset.UtcNow, "", "", "", ""), ""));
        Assert.Equal(HttpStatusCode.Forbidden, envelope.StatusCode);
        Assert.Equal("license_read_only", await CodeAsync(envelope));
    }

    [Fact]
    public async Task Development_licence_needs_a_server_only_for_activation()
    {
        // In Development mode editing is allowed without any licence server.
        await using TestApi api = await TestApi.StartAsync();
        LicenseStatusDto status = await api.GetAsync<LicenseStatusDto>("/api/license");
        Assert.True(status.CanEdit);

        HttpResponseMessage activate = await api.SendAsync(HttpMethod.Post, "/api/license/activate",
            new ActivateLicenseRequest("jan@example.pl", "LZ-7K2Q-ABCD"));
        // No ServerUrl argument is given here. Activation is expected to fail with 503 and code
        // network, while the status read above needed no server.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, activate.StatusCode);
        Assert.Equal("network", await CodeAsync(activate));
    }

    [Fact]
    public async Task Backup_holds_database_and_documents_and_a_staged_restore_is_applied_once_at_the_next_start()
    {
        // api is reassigned by Restart, so it is not under await using. Each Restart stops the
        // previous instance, and third disposes the last one.
        TestApi api = await TestApi.StartAsync();
        string note = Path.Combine(api.DocumentsRoot, "notatka.txt");
        File.WriteAllText(note, "przed");

        // POST /api/backups creates a manual backup and returns the path of its zip.
        BackupDto backup = await api.SendAsync<BackupDto>(HttpMethod.Post, "/api/backups");
        // The zip holds the database under database/, manifest.json at its root, and documents
        // under documents/ with their relative paths.
        using (ZipArchive zip = ZipFile.OpenRead(backup.Path))
            foreach (string entry in new[] { "database/lorbezo.db", "manifest.json", "documents/notatka.txt" })
                Assert.NotNull(zip.GetEntry(entry));
        Assert.Contains((await api.GetAsync<BackupOverviewDto>("/api/backups")).Backups, b => b.Path == backup.Path && b.Kind == BackupKind.Manual);

        // The note changes after the backup so the restore has something to roll back: the backup
        // holds "przed" and the disk now holds "po".
        File.WriteAllText(note, "po");
        // Restore only stages the backup and asks for a restart. A safety backup of the current
        // state is listed next to it.
        await api.SendAsync<RestartRequiredDto>(HttpMethod.Post, "/api/backups/restore", new RestoreRequest(backup.Path));
        BackupOverviewDto staged = await api.GetAsync<BackupOverviewDto>("/api/backups");
        Assert.Equal(backup.Path, staged.PendingRestore);
        Assert.Contains(staged.Backups, b => b.Kind == BackupKind.Safety);

        // The new start applies the staged restore: the note reads "przed" again and
        // PendingRestore is cleared.
        api = await Restart(api);
        Assert.Equal("przed", File.ReadAllText(note));
        Assert.Null((await api.GetAsync<BackupOverviewDto>("/api/backups")).PendingRestore);

        // The third start must not apply the restore again, so the text written after the restore
        // survives.
        File.WriteAllText(note, "później");
        await using TestApi third = await Restart(api);
        Assert.Equal("później", File.ReadAllText(note));
    }

    [Fact]
    public async Task Restore_refuses_a_backup_from_a_newer_program_and_a_staged_one_can_be_cancelled()
    {
        await using TestApi api = await TestApi.StartAsync();
        // This zip is written by hand. Its manifest claims program version 9.0.0, and restore must
        // refuse it with 400 and a message about a newer version.
        string newer = Path.Combine(api.Root, "nowsza.zip");
        using (ZipArchive zip = ZipFile.Open(newer, ZipArchiveMode.Create))
        {
            // The database entry is left empty; the refusal is expected to come from the manifest.
            zip.CreateEntry("database/lorbezo.db");
            using StreamWriter manifest = new(zip.CreateEntry("manifest.json").Open());
            manifest.Write(JsonSerializer.Serialize(new BackupManifest(2, "9.0.0", DateTime.UtcNow, null, 0)));
        }
        HttpResponseMessage refused = await api.SendAsync(HttpMethod.Post, "/api/backups/restore", new RestoreRequest(newer));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("nowszą wersją", await refused.Content.ReadAsStringAsync());

        BackupDto backup = await api.SendAsync<BackupDto>(HttpMethod.Post, "/api/backups");
        await api.SendAsync<RestartRequiredDto>(HttpMethod.Post, "/api/backups/restore", new RestoreRequest(backup.Path));
        // Cancelling a staged restore clears PendingRestore and returns the updated overview.
        Assert.Null((await api.SendAsync<BackupOverviewDto>(HttpMethod.Post, "/api/backups/restore/cancel")).PendingRestore);

        // The folder is an absolute path inside the test root. The same request with the relative
        // "kopie" is refused with 400.
        string folder = Path.Combine(api.Root, "kopie");
        BackupOverviewDto saved = await api.SendAsync<BackupOverviewDto>(HttpMethod.Put, "/api/backups/settings",
            new BackupSettingsRequest(LorbeZo.Local.Infrastructure.Settings.AutoBackupMode.Off, folder));
        Assert.Equal(folder, saved.Folder);
        Assert.Equal(HttpStatusCode.BadRequest, (await api.SendAsync(HttpMethod.Put, "/api/backups/settings",
            new BackupSettingsRequest(LorbeZo.Local.Infrastructure.Settings.AutoBackupMode.Off, "kopie"))).StatusCode);
    }

    [Fact]
    public async Task Documents_move_copies_the_files_and_takes_effect_at_the_next_start()
    {
        await using TestApi api = await TestApi.StartAsync();
        // File.WriteAllText does not create folders, so this only works because DocumentsRoot
        // already holds Oferty after start.
        File.WriteAllText(Path.Combine(api.DocumentsRoot, "Oferty", "plik.txt"), "x");

        // A target folder that already contains other files is refused with 400.
        string busy = Path.Combine(api.Root, "zajety");
        Directory.CreateDirectory(busy);
        File.WriteAllText(Path.Combine(busy, "cudzy.txt"), "y");
        Assert.Equal(HttpStatusCode.BadRequest,
            (await api.SendAsync(HttpMethod.Put, "/api/settings/documents", new DocumentsLocationRequest(busy))).StatusCode);

        // The symbolic link points at a file that does not exist. The move must then fail and
        // leave the target folder in place but empty.
        string target = Path.Combine(api.Root, "nowe-dokumenty"), broken = Path.Combine(api.DocumentsRoot, "Oferty", "skrot.pdf");
        File.CreateSymbolicLink(broken, Path.Combine(api.Root, "usuniety.pdf"));
        Assert.False((await api.SendAsync(HttpMethod.Put, "/api/settings/documents", new DocumentsLocationRequest(target))).IsSuccessStatusCode);
        Assert.Empty(Directory.EnumerateFileSystemEntries(target));
        // With the dangling link removed, the move succeeds. The files are copied now, but the
        // current root stays in effect and the target only shows as Pending.
        File.Delete(broken);
        await api.SendAsync<RestartRequiredDto>(HttpMethod.Put, "/api/settings/documents", new DocumentsLocationRequest(target));
        Assert.True(File.Exists(Path.Combine(target, "Oferty", "plik.txt")));
        DocumentsLocationDto location = await api.GetAsync<DocumentsLocationDto>("/api/settings/documents");
        Assert.Equal(api.DocumentsRoot, location.Path);
        Assert.Equal(target, location.Pending);

        // The next start without a documents override takes the saved folder.
        await api.StopAsync();
        // The app is built directly with the same AppDataRoot and session token, so this start
        // reads the saved location. Port=0 lets the system pick a free port.
        WebApplication next = LocalApi.Build([
            "--LocalApi:Port=0", $"--LocalApi:SessionToken={TestApi.Token}",
            $"--LocalApi:AppDataRoot={api.AppDataRoot}", $"--LocalApi:ComponentsRoot={Path.Combine(api.Root, "components")}"]);
        await next.StartAsync();
        // DataPaths from the container holds the documents root in effect for this start.
        try { Assert.Equal(target, next.Services.GetRequiredService<DataPaths>().DocumentsRoot); }
        finally { await next.StopAsync(); await next.DisposeAsync(); }
    }

    [Fact]
    public async Task Updates_are_not_offered_and_desktop_routes_answer_501_when_the_api_runs_alone()
    {
        await using TestApi api = await TestApi.StartAsync();
        // When the API runs alone, update checks report not supported, download reports nothing
        // downloaded, and apply answers 409.
        Assert.False((await api.GetAsync<UpdateStatus>("/api/updates")).Supported);
        Assert.False((await api.SendAsync<UpdateStatus>(HttpMethod.Post, "/api/updates/check")).Supported);
        Assert.False((await api.SendAsync<UpdateStatus>(HttpMethod.Post, "/api/updates/download")).Downloaded);
        Assert.Equal(HttpStatusCode.Conflict, (await api.SendAsync(HttpMethod.Post, "/api/updates/apply")).StatusCode);

        // Folder picking and restart need the desktop host, so the API alone answers 501.
        Assert.Equal(HttpStatusCode.NotImplemented, (await api.SendAsync(HttpMethod.Post, "/api/system/pick-folder", new PickFolderRequest(null, null))).StatusCode);
        Assert.Equal(HttpStatusCode.NotImplemented, (await api.SendAsync(HttpMethod.Post, "/api/system/restart")).StatusCode);
    }

    /// <summary>
    /// Stops the instance and starts a new one on the same Root, so database, documents and
    /// settings carry over. The caller owns and must dispose the returned instance.
    /// </summary>
    private static async Task<TestApi> Restart(TestApi api)
    {
        await api.StopAsync();
        return await TestApi.StartAsync(api.Root);
    }

    /// <summary>
    /// Parses the body as JSON and returns its top-level "code" string, or null when there is none.
    /// A body that is not JSON throws.
    /// </summary>
    private static async Task<string?> CodeAsync(HttpResponseMessage response)
    {
        using JsonDocument problem = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return problem.RootElement.TryGetProperty("code", out JsonElement code) ? code.GetString() : null;
    }

    private static List<string> Query(string database, string sql)
    {
        using SqliteConnection connection = new($"Data Source={database};Pooling=False");
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        using SqliteDataReader reader = command.ExecuteReader();
        // Only column 0 is read, as a string, so queries passed here must return text in their
        // first column.
        List<string> values = [];
        while (reader.Read()) values.Add(reader.GetString(0));
        return values;
    }
}
