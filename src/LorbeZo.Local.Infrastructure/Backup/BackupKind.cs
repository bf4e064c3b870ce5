namespace LorbeZo.Local.Infrastructure.Backup;

/// <summary>Why a copy was made: by the user, automatically on exit, before a restore, before a change such as an update.</summary>
public enum BackupKind
{
    Manual,
    Automatic,
    Safety,
    BeforeChange
}
