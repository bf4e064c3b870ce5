using LorbeZo.Contracts.Sources;
using LorbeZo.Local.Core.Sources;
using LorbeZo.Local.Infrastructure.Sources;

namespace LorbeZo.Local.Api.Sources;

internal sealed class SourceProcessor : BackgroundService
{
    private readonly SourceJobQueue queue;
    private readonly SourceService sources;
    private readonly ILogger<SourceProcessor> log;

    public SourceProcessor(SourceJobQueue queue, SourceService sources, ILogger<SourceProcessor> log)
    {
        this.queue = queue;
        this.sources = sources;
        this.log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A crash or restart leaves half-finished jobs behind; settle them first.
        int recovered = await sources.RecoverAfterRestartAsync(stoppingToken).ConfigureAwait(false);
        if (recovered > 0) log.LogInformation("Recovered {Count} interrupted source jobs", recovered);

        while (await queue.Reader.WaitToReadAsync(stoppingToken).ConfigureAwait(false))
        {
            while (queue.Reader.TryRead(out var id))
            {
                SourceJob? job;
                try
                {
                    job = await sources.ClaimJobAsync(id, stoppingToken).ConfigureAwait(false);
                    if (job is null) continue; // cancelled, or already claimed
                }
                catch (Exception ex)
                {
                    // A store hiccup must not end the worker; the job stays Queued for a retry.
                    log.LogError(ex, "Could not claim source job {Id}", id);
                    continue;
                }

                using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                try
                {
                    await sources.ProcessAsync(job, sources.LocalLlm, cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                {
                    // A user cancel reached the running worker. If the job is still active,
                    // settle it as cancelled so the analysis can be retried.
                    try
                    {
                        await sources.CompleteAsync(id, j => !j.IsActive ? j : j with
                        {
                            State = SourceJobState.Cancelled,
                            Detail = "Anulowano — możesz ponowić analizę",
                        }, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception ex) { log.LogError(ex, "Could not settle cancelled source job {Id}", id); }
                }
                catch (Exception ex)
                {
                    // ProcessAsync owns its own outcomes; this is the last resort, so the job cannot
                    // be stranded in a processing state.
                    log.LogError(ex, "Failed to process source job {Id}", id);
                    try
                    {
                        await sources.CompleteAsync(id, j => j with
                            {
                                State = SourceJobState.Failed,
                                Error = "Nie udało się przetworzyć materiału.",
                            }, CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    catch (Exception inner) { log.LogError(inner, "Could not settle failed source job {Id}", id); }
                }
            }
        }
    }
}
