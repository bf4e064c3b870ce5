namespace LorbeZo.Local.Core.Ai;

/// <summary>One prompt for the local model: instructions, the task, the JSON schema its answer must follow and the sampling settings.</summary>
public sealed record ModelRequest(string System, string User, string JsonSchema, int MaxTokens, double Temperature, int Seed);

/// <summary>The model's answer (JSON text) with what the answer cost.</summary>
public sealed record ModelResult(string Content, int OutputTokens, TimeSpan? TimeToFirstToken);

/// <summary>The facts of an offer a generated text may rest on: no prices, only what the offer says.</summary>
public sealed record OfferFactsInput(
    string OfferType,
    string? CustomerName,
    string? Investment,
    string? Brief,
    IReadOnlyList<FactLine> Lines,
    string? Conditions);

/// <summary>One offer line as a fact: name, quantity and unit as written on the offer.</summary>
public sealed record FactLine(string Name, string Quantity, string Unit, string? Description);

/// <summary>A catalogue product the model may propose for the offer, with the owner's hints when to use it.</summary>
public sealed record CatalogCandidate(
    string Id,
    string Name,
    string Unit,
    string? Parameters,
    string? WhenToPropose,
    string? WhenNotToPropose,
    string? RequiredCustomerData,
    CandidateKind Kind);

/// <summary>A place where a generated text says more than its sources do.</summary>
public sealed record Violation(ViolationKind Kind, string Text, string Message);
