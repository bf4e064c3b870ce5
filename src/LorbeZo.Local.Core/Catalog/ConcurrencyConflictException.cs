namespace LorbeZo.Local.Core.Catalog;

/// <summary>The stored version does not match the edited one; the catalogue was changed elsewhere.</summary>
public sealed class ConcurrencyConflictException : Exception
{
    public ConcurrencyConflictException(string message) : base(message)
    {
    }
}

/// <summary>The requested entry no longer exists in the catalogue.</summary>
public sealed class EntityNotFoundException : Exception
{
    /// <summary>
    /// A separate type from the conflict exception, so callers can tell a deleted entry from one
    /// changed elsewhere.
    /// </summary>
    public EntityNotFoundException(string message) : base(message)
    {
    }
}
