/*
 * LibraryAsync lists every material of the offer, excluded ones too, with its job, effective
 * reading, correction flag, current analysis and whether a preview file exists. As a side effect,
 * it queues analysis for each included material that has no current analysis and no job working on
 * its current version. Legacy state is imported first.
 */
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Documents;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Sources;
using LorbeZo.Local.Core.Units;
using LorbeZo.Local.Infrastructure.Ai;

namespace LorbeZo.Local.Api.Sources;

internal sealed partial class SourceService
{
    public async Task<IReadOnlyList<SourceEntry>> LibraryAsync(string offerId, CancellationToken cancellationToken)
    {
        var stored = await offers.GetAsync(offerId, cancellationToken);
        // Legacy checklist state is imported before the library is listed.
        await ImportLegacyAsync(stored, cancellationToken);
        var jobs = (await queue.ForOfferAsync(offerId, cancellationToken)).ToDictionary(j => j.MaterialId, StringComparer.Ordinal);
        var entries = new List<SourceEntry>();
        foreach (var material in stored.Document.Metadata.References)
        {
            var version = material.Current;
            var analysis = await CurrentAnalysisAsync(offerId, material, cancellationToken);
            var corrected = await store.CorrectedReadingAsync(offerId, material.Id, version.Number, cancellationToken);
            // A corrected reading takes precedence over the extracted one; its presence also sets
            // the correction flag of the entry.
            var reading = corrected ?? await store.ReadingAsync(offerId, material.Id, version.Number, cancellationToken);
            var job = jobs.GetValueOrDefault(material.Id);
            // A material in context without a current analysis is queued when it has no job, its
            // job is for another version, or its job already finished.
            if (!material.Excluded && analysis is null && (job is null || job.Version != version.Number || job.State == SourceJobState.Done))
                job = await queue.EnqueueAsync(offerId, material.Id, version.Number, cancellationToken);
            entries.Add(new SourceEntry(material, job, reading,
                corrected is not null, analysis, File.Exists(store.PreviewPath(offerId, material.Id, version.Number))));
        }
        return entries;
    }
}
