using System.Text;
using System.Text.Json;

namespace LorbeZo.Local.Infrastructure.Licensing;

/// <summary>
/// What the shell remembers between starts. It never holds the raw activation key — only its
/// last four characters — and the device credential lives beside it in protected form.
/// </summary>
public sealed record LicenseRecord
{
    /// <summary>Stable per installation, generated on first start and never sent to anyone but the licence server.</summary>
    public string InstallationId { get; init; } = "";
    public string? Email { get; init; }
    public string? KeySuffix { get; init; }
    public string? ActivationId { get; init; }
    /// <summary>Protected with the local secret protector; never the raw value.</summary>
    public string? ProtectedCredential { get; init; }
    public string? Entitlement { get; init; }
    public DateTimeOffset? LastAttemptAt { get; init; }
    public DateTimeOffset? LastSuccessAt { get; init; }
    public string? LastError { get; init; }
    /// <summary>Sticky: set by the server, cleared only by a successful renewal, re-activation or release.</summary>
    public string? RevokedCode { get; init; }
    /// <summary>
    /// Furthest-forward clock reading this installation has ever trusted. A clock below this
    /// means the clock was rolled back.
    /// </summary>
    public DateTimeOffset? MaxSeenAt { get; init; }
}

/// <summary>
/// One lock per instance orders loads and saves; separate instances on the same path are not
/// coordinated.
/// </summary>
public sealed class LicenseStore
{
    // Web-style camelCase, indented so the file stays readable.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly Lock _gate = new();

    public LicenseStore(string path)
    {
        _path = path;
    }

    private string _path;

    /// <summary>Loads the record, creating an empty one (and its installation id) on first start.</summary>
    public LicenseRecord Load()
    {
        lock (_gate)
        {
            LicenseRecord? record = null;
            if (File.Exists(_path))
            {
                // A file holding JSON null also yields null here and is treated as missing.
                try { record = JsonSerializer.Deserialize<LicenseRecord>(File.ReadAllText(_path), Json); }
                // A torn or hand-edited file must not prevent the app from starting.
                catch (JsonException) { record = null; }
            }
            // A record that parses but lacks an id keeps its other fields and only gains a new id.
            if (record is null || string.IsNullOrEmpty(record.InstallationId))
            {
                // Losing the record is recoverable: this starts a fresh installation.
                record = (record ?? new LicenseRecord()) with
                {
                    InstallationId = Guid.NewGuid().ToString("N"),
                };
                // Persisted at once so the generated id survives to the next start instead of
                // changing on every Load.
                SaveLocked(record);
            }
            return record;
        }
    }

    public void Save(LicenseRecord record)
    {
        lock (_gate)
        {
            SaveLocked(record);
        }
    }

    private void SaveLocked(LicenseRecord record)
    {
        // _path must have a directory part; the directory is created on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(record, Json), new UTF8Encoding(false));
        // Writing a temp file and then replacing means an interrupted write leaves the previous
        // record intact.
        File.Move(temp, _path, overwrite: true);
    }
}
