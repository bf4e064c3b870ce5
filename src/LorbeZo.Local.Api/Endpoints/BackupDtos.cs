/*
 * Immutable records that carry backup and documents-location data through the API: backup listings
 * with their settings, requests to change settings, restore or move documents, and a reply that
 * flags a needed restart.
 */
using LorbeZo.Local.Infrastructure.Backup;
using LorbeZo.Local.Infrastructure.Settings;

namespace LorbeZo.Local.Api.Endpoints;

public sealed record BackupDto(
    string Path,
    string FileName,
    BackupKind Kind,
    DateTime CreatedAt,
    long SizeBytes,
    int OfferCount,
    string AppVersion);

public sealed record BackupOverviewDto(
    AutoBackupMode AutoBackup,
    string Folder,
    string DefaultFolder,
    string PendingRestore,
    IReadOnlyList<BackupDto> Backups);

/// <summary>
/// Folder is nullable, so a request can set the mode without naming a folder.
/// </summary>
public sealed record BackupSettingsRequest(AutoBackupMode AutoBackup, string? Folder);

public sealed record RestoreRequest(string Path);

public sealed record RestartRequiredDto(bool RestartRequired, string Message);

/// <summary>
/// Pending is nullable, unlike PendingRestore in BackupOverviewDto.
/// </summary>
public sealed record DocumentsLocationDto(
    string Path,
    string DefaultPath,
    bool IsDefault,
    string? Pending);

public sealed record DocumentsLocationRequest(string? Path);

/// <summary>
/// Path is nullable, so the reply can carry no folder.
/// </summary>
public sealed record PickedFolderDto(string? Path);
