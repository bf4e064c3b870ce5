using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorbeZo.Local.Infrastructure.Settings;

/// <summary>App-level settings kept in AppData (settings.json): where the documents live, the copies, a staged restore, sync.</summary>
/// <param name="DocumentsRoot">The chosen documents folder; null — the default one.</param>
/// <param name="BackupFolder">The chosen backup folder; null — AppData\backups.</param>
/// <param name="PendingRestore">A copy to restore at the next start.</param>
public sealed record AppSettings(
    string? DocumentsRoot = null,
    AutoBackupMode AutoBackup = AutoBackupMode.DailyOnExit,
    string? BackupFolder = null,
    string? PendingRestore = null,
    string? SyncDropFolder = null,
    bool LanDiscoveryEnabled = false);

/// <summary>Reads and writes <see cref="AppSettings"/>; a write goes to a temp file first, then replaces the old one.</summary>
public sealed class AppSettingsStore
{
    // Web-style camelCase, enums by name, indented so the file stays readable.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Serialises Load and Update within this process only. Other processes are not covered.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly string _path;

    public AppSettingsStore(string appDataRoot)
    {
        _path = Path.Combine(appDataRoot, "settings.json");
    }

    /// <summary>The saved settings, or the defaults when there is no file or it cannot be read.</summary>
    public AppSettings Load()
    {
        lock (_gate)
        {
            return LoadLocked();
        }
    }

    /// <summary>Applies a change to the current settings and saves the result.</summary>
    public void Update(Func<AppSettings, AppSettings> change)
    {
        lock (_gate)
        {
            // The change receives the file state read under the lock, so concurrent updates in
            // this process keep each other's fields.
            var updated = change(LoadLocked());
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temp = _path + ".tmp";
            // The file is written as UTF-8 without a BOM. Writing the temp file then moving it
            // means settings.json is never half-written. A crash leaves at most the .tmp file.
            File.WriteAllText(temp, JsonSerializer.Serialize(updated, Json), new UTF8Encoding(false));
            File.Move(temp, _path, overwrite: true);
        }
    }

    private AppSettings LoadLocked()
    {
        // A literal JSON null also gives the defaults. Only JsonException is caught, so I/O errors
        // still propagate.
        if (!File.Exists(_path)) return new AppSettings();
        // A torn or hand-edited file must not prevent the app from starting.
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Json) ?? new AppSettings(); }
        catch (JsonException) { return new AppSettings(); }
    }
}
