/*
 * Review and outcome states of a sync package, including one for an applied package that was later
 * undone.
 */
namespace LorbeZo.Local.Infrastructure.Data;

public enum SyncPackageStatus
{
    PendingReview,
    Applied,
    Rejected,
    Undone
}
