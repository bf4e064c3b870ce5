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
        int recovered = await queue.ResumeInterruptedAsync(stoppingToken).ConfigureAwait(false);
        if (recovered > 0) log.LogInformation("Recovered {Count} interrupted source jobs", recovered);

        while (!stoppingToken.IsCancellationRequested)
        {
            SourceJob? job;
            try
            {
                job = await queue.NextAsync(stoppingToken).ConfigureAwait(false);
                if (job is null)
                {
                    // Nothing is queued, so wait through the queue, at most 30 seconds, before
                    // polling again.
                    await queue.WaitAsync(TimeSpan.FromSeconds(30), stoppingToken).ConfigureAwait(false);
                    continue;
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // A store hiccup must not end the worker; the job stays Queued for a retry.
                log.LogError(ex, "Could not claim a source job");
                // The pause prevents a tight error loop while the store keeps failing.
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken).ConfigureAwait(false);
                continue;
            }

            var id = job.Id;
            using var cts = queue.Track(id, stoppingToken);
            // The order of the catch filters matters. A cancel from the tracked token while the
            // service is running counts as a user cancel. A shutdown breaks the loop and leaves
            // the job as is for ResumeInterruptedAsync on the next start.
            try
            {
                await sources.ProcessAsync(job, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
            {
                // A user cancel reached the running worker. If the job is still active,
                // settle it as cancelled so the analysis can be retried.
                try
                {
                    // The IsActive check keeps a job that has already settled, such as Done, from
                    // being turned into Cancelled. CancellationToken.None is used because the
                    // linked token is already cancelled.
                    await queue.UpdateAsync(id, j => !j.IsActive ? j : j with
                    {
                        State = SourceJobState.Cancelled,
                        Detail = "Anulowano — możesz ponowić analizę",
                    }, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex) { log.LogError(ex, "Could not settle cancelled source job {Id}", id); }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // ProcessAsync owns its own outcomes; this is the last resort, so the job cannot
                // be stranded in a processing state.
                log.LogError(ex, "Failed to process source job {Id}", id);
                try
                {
                    // Unlike the cancel path, this overwrites the state without checking whether
                    // the job is still active.
                    await queue.UpdateAsync(id, j => j with
                        {
                            State = SourceJobState.Failed,
                            Error = "Nie udało się przetworzyć materiału.",
                        }, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (Exception inner) { log.LogError(inner, "Could not settle failed source job {Id}", id); }
            }
            finally
            {
                // Runs on every outcome, so no id stays tracked after its job ends.
                queue.Untrack(id);
            }
        }
    }
}
