using System;
using System.Collections.Generic;

namespace LorbeZo.Local.Core.Ai;

/// <summary>
/// A generated section. The prose arrives in its own JSON field, so
/// "Brak danych:" gets no prefix-fishing and no regex recovery;
/// markdown cannot be emitted as a valid empty answer, so this shape
/// cannot carry one. A model that believes nothing is missing puts an
/// honest empty array, which is a legal answer.
/// </summary>
public sealed record SectionDraft(
    string Markdown,
    IReadOnlyList<string> MissingInformation,
    IReadOnlyList<Violation> Violations,
    ModelResult Raw,
    IReadOnlyList<TextProblem>? Problems = null)
{
    /// <summary>
    /// Redeclaring the positional parameter as a property lets callers omit Problems or pass null
    /// while readers always get a non-null list; a null argument becomes a shared empty array, so
    /// the common no-problems case allocates nothing. This default runs only through the
    /// constructor; an init or with assignment sets the value as given.
    /// </summary>
    public IReadOnlyList<TextProblem> Problems { get; init; } = Problems ?? Array.Empty<TextProblem>();
}

public sealed record ProductProposal(string ProductId, string Reason);

/// <summary>
/// Which catalogue products a drafted section uses, and the questions
/// it could not answer from its own context. The catalogue logic
/// resolves ids locally; the model never writes catalogue content.
/// </summary>
public sealed record ProductProposals(
    IReadOnlyList<ProductProposal> Products,
    IReadOnlyList<string> Questions,
    IReadOnlyList<string> RejectedIds,
    bool BuysMaterials,
    bool OrdersWork,
    ModelResult Raw);

/// <summary>
/// A rewritten section. Unlike a draft it carries no missing-
/// information field: a rewrite is not a fishing expedition against
/// the model's own blanks, so its contract has no such property for
/// markdown to leak into.
/// </summary>
public sealed record RewriteDraft(string Text, IReadOnlyList<Violation> Violations, ModelResult Raw, IReadOnlyList<TextProblem>? Problems = null)
{
    /// <summary>
    /// Same null-to-empty rule as SectionDraft, so code handling drafts and rewrites can read
    /// Problems without a null check.
    /// </summary>
    public IReadOnlyList<TextProblem> Problems { get; init; } = Problems ?? Array.Empty<TextProblem>();
}

/// <summary>
/// A factual claim from the source documents: the value and the exact
/// quoted span that must contain it. Opaque strings, never a
/// Dictionary, for the same aggregation reason as the contracts.
/// </summary>
public sealed record SourcedValue(string Value, string Quote);

/// <summary>
/// One positively cited priced line from a client's work schedule: a
/// service the buyer asked for, its quantity, its unit, and the exact
/// quoted schedule span that must contain all of those. Opaque
/// strings, never a Dictionary. An item with no quote is rejected, not
/// guessed at: a line with no cited spec quantity and no cited
/// schedule line is a gap to report back, never a default invented
/// here.
/// </summary>
public sealed record ExtractedItem(
    string Name,
    string Quantity,
    string Unit,
    string UnitPrice,
    string Quote);
