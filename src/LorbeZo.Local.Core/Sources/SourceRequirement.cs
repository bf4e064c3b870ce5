namespace LorbeZo.Local.Core.Sources;

/// <summary>What kind of demand it is, and how to use it when counting those that are still open.</summary>
public enum RequirementKind
{
    /// <summary>A substantive demand: it decides which ones are still open.</summary>
    Requirement,
    /// <summary>When it must be there by: excluded from the count, it is not something the offer satisfies.</summary>
    Deadline,
    /// <summary>Which documents a bid is submitted with: folded into the file's own readiness, never counted as an open requirement.</summary>
    Document,
    /// <summary>How bids are scored: folded into readiness, and into the count only when no requirements were found at all.</summary>
    Criterion
}

/// <summary>
/// ToCheck is the zero value, so a status never set reads as still to be checked, not as covered or
/// missing.
/// </summary>
public enum RequirementStatus { ToCheck, Covered, Missing, Conflict, NotApplicable }
