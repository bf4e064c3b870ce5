/*
 * Request and response records for AI rewriting of one editor block: the request carries block id,
 * selection, instruction and context, while the proposal returns original and proposed text with
 * diff, checks, violations, problems, word counts and seconds.
 */
namespace LorbeZo.Local.Api.Contracts;

/// <summary>Zaznaczony blok edytora + instrukcja.</summary>
public sealed record AiRewriteRequest(string BlockId, string? SelectedText, string? Instruction, string? Context);

/// <summary>
/// One diff piece pairs a core diff operation with its text.
/// </summary>
public sealed record DiffSegmentDto(LorbeZo.Local.Core.Ai.DiffOp Op, string Text);

public sealed record AiCheckDto(bool Ok, string Label);

public sealed record AiViolationDto(
    LorbeZo.Local.Core.Ai.ViolationKind Kind, string Text, string Message);

/// <summary>Propozycja przepisania + diff + checki + problems.</summary>
public sealed record AiRewriteProposalDto(
    string Original,
    string Proposed,
    IReadOnlyList<DiffSegmentDto> Diff,
    IReadOnlyList<AiCheckDto> Checks,
    IReadOnlyList<AiViolationDto> Violations,
    IReadOnlyList<LorbeZo.Local.Core.Ai.TextProblem> Problems,
    bool CanApply,
    int WordsBefore,
    int WordsAfter,
    double Seconds);

/// <summary>
/// Lists several blocks by id, unlike the single-block rewrite request.
/// </summary>
public sealed record AiSectionsRequest(IReadOnlyList<string> BlockIds);
