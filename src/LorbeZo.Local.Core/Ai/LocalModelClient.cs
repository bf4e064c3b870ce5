namespace LorbeZo.Local.Core.Ai;

/// <summary>The three text tasks the local model is asked to do, each with its own prompt and grounding.</summary>
public enum CandidateKind { Material, Work, Delivery }

/// <summary>
/// Whether one requirement named in the request is covered by the filled fragment, as the model
/// reports it.
/// </summary>
public enum RequirementAssessment { Covered, Missing, Unclear, NotApplicable }

/// <summary>The call the local intelligence makes to the model running on this computer.</summary>
public interface ILocalModelClient
{
    /// <summary>Sends one prompt to the local model and returns its answer as JSON text.</summary>
    Task<ModelResult> CompleteJsonAsync(ModelRequest request, CancellationToken cancellationToken);
}
