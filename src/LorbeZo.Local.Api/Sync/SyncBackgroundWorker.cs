using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using LorbeZo.Local.Infrastructure.Sync;

namespace LorbeZo.Local.Api.Sync;

/// <summary>
/// Periodic sync pass: picks up envelopes from the drop folder (and flushes the queued outbox),
/// then polls the relay. Errors are logged; the loop keeps going.
/// </summary>
internal sealed class SyncBackgroundWorker : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly SyncCoordinatorService coordinator;
    private readonly IServer server;
    private readonly IHostApplicationLifetime lifetime;
    private readonly ILogger<SyncBackgroundWorker> log;

    public SyncBackgroundWorker(SyncCoordinatorService coordinator, IServer server,
        IHostApplicationLifetime lifetime, ILogger<SyncBackgroundWorker> log)
    {
        this.coordinator = coordinator;
        this.server = server;
        this.lifetime = lifetime;
        this.log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first pass waits for the started host: storage is ready and the port is known.
        TaskCompletionSource started = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registering after the host has already started runs the callback at once, so a late
        // start cannot hang; stopping first cancels the wait and ends the worker.
        using (lifetime.ApplicationStarted.Register(() => started.TrySetResult()))
            await started.Task.WaitAsync(stoppingToken).ConfigureAwait(false);

        // Only the first bound address counts; none, or one that is not an absolute URI, leaves
        // the port unchanged.
        string? address = server.Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault();
        if (address is not null && Uri.TryCreate(address, UriKind.Absolute, out Uri? uri))
            coordinator.LanListenPort = uri.Port;

        using PeriodicTimer timer = new(Interval);
        // The first pass runs at once, then one pass per 30-second tick.
        do
        {
            // A failed drop-folder scan skips the relay poll for that pass. Cancellation during
            // shutdown escapes the filter and ends the loop; other failures are logged and retried
            // next tick.
            try
            {
                int scanned = await coordinator.ScanDropFolderAsync(stoppingToken).ConfigureAwait(false);
                int polled = await coordinator.PollWebRtcSignalsAsync(stoppingToken).ConfigureAwait(false);
                if (scanned + polled > 0)
                    log.LogInformation("Sync pass received {Scanned} envelopes from the drop folder, {Polled} from the relay", scanned, polled);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                log.LogError(ex, "Sync background pass failed");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }
}
