/*
 * Result assigned to one synced item: a create, an update, a continued revision, a conflict, or no
 * change.
 */
namespace LorbeZo.Local.Infrastructure.Sync;

public enum SyncItemAction
{
    Create,
    Update,
    RevisionContinued,
    Conflict,
    Unchanged
}
