using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Api.Endpoints;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Documents;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Sources;
using LorbeZo.Local.Core.Units;
using LorbeZo.Local.Infrastructure.Ai;
using LorbeZo.Local.Infrastructure.Data;
using LorbeZo.Local.Infrastructure.Documents;
using LorbeZo.Local.Infrastructure.Rendering;
using LorbeZo.Local.Infrastructure.Sources;
using System.Security.Cryptography;

namespace LorbeZo.Local.Api.Sources;

internal sealed partial class SourceService
{
    internal static void Add<TKey>(Dictionary<TKey, List<string>> marks, TKey key, string proposalId)
    {
        // Creates the list for a key on first use.
        if (!marks.TryGetValue(key, out var ids)) marks[key] = ids = [];
        ids.Add(proposalId);
    }

    /// <summary>An OCR reading is doubtful when a page's confidence is below 0.7, or when at least
    /// <see cref="DoubtfulShare"/> of its lines read below 0.85; a doubtful reading waits for confirmation.</summary>
    public static bool Doubtful(DocumentText text)
    {
        // Only OCR pages are checked — native text is taken as it is.
        var ocr = text.Pages.Where(p => p.Source == PageSource.Ocr).ToList();
        // A page counts as weak only if it has lines and a confidence above 0 and below the
        // threshold. A confidence of 0 does not count.
        if (ocr.Any(p => p.Lines.Count > 0 && p.Confidence is > 0 and < DocumentText.WeakPageConfidence))
            return true;
        var lines = ocr.SelectMany(p => p.Lines).ToList();
        // Fewer than three OCR lines never trigger the share rule. E.g. with 10 lines, the reading
        // is doubtful when at least DoubtfulShare × 10 of them read below the reliable threshold.
        return lines.Count >= 3 && lines.Count(l => l.Confidence is < DocumentText.ReliableConfidence) >= DoubtfulShare * lines.Count;
    }

    /// <summary>Sets the processing state of a job. A cancelled job keeps its state unless it is
    /// cancelled again; false means the update did not take and the caller must stop.</summary>
    private async Task<bool> SetStateAsync(SourceJob job, SourceJobState state, string? detail, string? error, CancellationToken cancellationToken, SourceJobState? failedStage = null)
    {
        // A cancelled job is returned unchanged unless the new state is Cancelled too. Without an
        // explicit failedStage, a failure records the state the job was in.
        var updated = await queue.UpdateAsync(job.Id, j => j.State == SourceJobState.Cancelled && state != SourceJobState.Cancelled ? j : j with
        {
            State = state,
            Detail = detail,
            Error = error,
            FailedStage = failedStage ?? (state == SourceJobState.Failed ? j.State : null)
        }, cancellationToken);
        // False when the job is gone or kept its Cancelled state.
        return updated is not null && updated.State == state;
    }

    private Task SetDetailAsync(SourceJob job, string detail, CancellationToken cancellationToken)
        => queue.UpdateAsync(job.Id, j => j.IsActive ? j with { Detail = detail } : j, cancellationToken);
}
