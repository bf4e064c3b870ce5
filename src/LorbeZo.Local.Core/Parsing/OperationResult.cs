namespace LorbeZo.Local.Core.Parsing;

/// <summary>A value, or the code and message of why there is none.</summary>
public sealed record OperationResult<T>(bool Succeeded, T? Value, string? ErrorCode, string? ErrorMessage)
{
    /// <summary>
    /// Value can be null only when T allows it; the constructor itself does not check.
    /// </summary>
    public static OperationResult<T> Success(T value) => new(true, value, null, null);

    /// <summary>
    /// Value is left at default, which is 0 for decimal, so callers must test Succeeded, not Value.
    /// </summary>
    public static OperationResult<T> Failure(string code, string message) => new(false, default, code, message);
}
