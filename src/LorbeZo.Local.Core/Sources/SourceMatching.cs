using System.Collections.Frozen;
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Core.Sources;

/// <summary>A ranked reference to one proposal block, never an AI-authored snippet.</summary>
public sealed record BlockMatch(string BlockId, string Title, double Score);

/// <summary>Keeps AI judgements tied to the same local block and requirement inputs.</summary>
public sealed record RequirementAiCheck(
    int Index,
    RequirementAssessment Assessment,
    string BlockId,
    string BlockHash);
