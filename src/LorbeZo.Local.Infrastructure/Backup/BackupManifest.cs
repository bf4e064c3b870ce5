namespace LorbeZo.Local.Infrastructure.Backup;

/// <summary>The manifest inside a copy — enough to identify and sort one without opening the database.</summary>
/// <param name="SchemaMigration">The newest EF migration in the copied database. Restoring a copy from a <i>newer</i> app must stop before touching the data: an older app's <c>OpenReadWrite</c> would otherwise create a database with its own schema over it.</param>
public sealed record BackupManifest(
    int Format,
    string AppVersion,
    DateTime CreatedAt,
    string? SchemaMigration,
    int OfferCount);
