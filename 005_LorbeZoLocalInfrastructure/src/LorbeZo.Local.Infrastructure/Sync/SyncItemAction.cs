namespace LorbeZo.Local.Infrastructure.Sync;

public enum SyncItemAction
{
    Create,
    Update,
    FastForward,
    ParallelConflict,
    Unchanged
}
