/*
 * Tells whether an import created a new record or updated an existing one.
 */
namespace LorbeZo.Local.Infrastructure.Data;

public enum ImportChangeKind
{
    Created,
    Updated
}
