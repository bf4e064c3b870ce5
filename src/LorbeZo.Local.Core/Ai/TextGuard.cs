namespace LorbeZo.Local.Core.Ai;

/// <summary>
/// Why a generated text is unusable as a whole, as against a Violation, which marks one place
/// inside a text.
/// </summary>
public enum TextProblem
{
    /// <summary>Nothing was returned.</summary>
    Empty,
    /// <summary>The text is the request or part of it: a fragment restating its own instruction.</summary>
    PromptEcho,
    /// <summary>Far more of the text is in a foreign script than in the source it is for.</summary>
    ForeignScript
}

/// <summary>
/// Each kind is a place where generated text states more than its sources, as carried by a
/// Violation.
/// </summary>
public enum ViolationKind
{
    /// <summary>A figure in the text the sources do not contain.</summary>
    InventedNumber,
    /// <summary>An amount of money in fragment text: prices are placed by code, never generated.</summary>
    InventedPrice,
    /// <summary>A commitment phrase the sources do not contain.</summary>
    InventedCommitment,
    /// <summary>A figure the sources contain but the last version had not: changing it is allowed, changing it silently is not.</summary>
    DisallowedQuantity
}
