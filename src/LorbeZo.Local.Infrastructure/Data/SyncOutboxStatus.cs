/*
 * Possible delivery states of a sync outbox entry: still queued, delivered, or failed.
 */
namespace LorbeZo.Local.Infrastructure.Data;

public enum SyncOutboxStatus
{
    Queued,
    Delivered,
    Failed
}
