using System.Diagnostics;
using Velopack;
using Velopack.Sources;
using LorbeZo.Local.Core.App;

namespace LorbeZo.Desktop.Host;

/// <summary>
/// Update channel on top of Velopack: releases are downloaded on request, but installed
/// only on an explicit user action (<see cref="ApplyAndRestart"/>).
/// </summary>
public sealed class VelopackUpdates : IUpdateService
{
    private readonly UpdateManager? _manager;
    private readonly Lock _gate = new();
    private readonly string _version;
    private readonly string _channel;
    private UpdateInfo? _available;
    private bool _downloaded;
    private DateTimeOffset? _checkedAt;
    private string? _error;

    /// <summary>
    /// <paramref name="source"/> is either a web address of the released directory served as a
    /// plain file listing, or a local directory. Updates stay off when the app is not installed
    /// or the source is empty.
    /// </summary>
    public VelopackUpdates(string? source, string version)
    {
        _version = version;
        _channel = "stabilny";

        // With no source, _manager stays null and every operation reports updates as unavailable.
        if (string.IsNullOrWhiteSpace(source)) return;

        // Only http and https addresses are web sources. Anything else, including other URI
        // schemes, is read as a directory path.
        var isWeb = Uri.TryCreate(source, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https";
        IUpdateSource repository = isWeb
            ? new SimpleWebSource(source!)
            : new SimpleFileSource(new DirectoryInfo(source!));

        var manager = new UpdateManager(repository);
        if (!manager.IsInstalled) return;   // running outside an installed copy: no updates

        _manager = manager;
        // The installed version takes precedence over the version passed in.
        _version = manager.CurrentVersion?.ToString() ?? version;
    }

    public UpdateStatus Status()
    {
        lock (_gate)
            return new UpdateStatus(_version, _channel, _manager is not null,
                _available?.TargetFullRelease.Version.ToString(), _available?.TargetFullRelease.NotesMarkdown,
                _downloaded, _checkedAt, _error);
    }

    public async Task<UpdateStatus> CheckAsync(CancellationToken cancellationToken)
    {
        // Without a manager, the current status is returned without checking.
        if (_manager is null) return Status();

        try
        {
            var available = await _manager.CheckForUpdatesAsync();
            lock (_gate)
            {
                _available = available;
                // A release that is already downloaded and waiting for a restart counts as
                // downloaded.
                _downloaded = available is not null
                    && _manager.UpdatePendingRestart?.Version == available.TargetFullRelease.Version;
                // A successful check clears any earlier error.
                _error = null;
                _checkedAt = DateTimeOffset.UtcNow;
            }
        }
        catch (Exception exception)
        {
            lock (_gate)
            {
                // Low-level detail (host, path) never reaches the UI; it stays in the log.
                _error = "Nie udało się sprawdzić aktualizacji. Sprawdź połączenie i spróbuj ponownie.";
                _checkedAt = DateTimeOffset.UtcNow;
            }
            Trace.TraceWarning("Update check failed: " + exception.Message);
        }

        return Status();
    }

    public async Task<UpdateStatus> DownloadAsync(CancellationToken cancellationToken)
    {
        UpdateInfo? available;
        // Takes a snapshot under the lock. The download runs outside it, so Status is not held up.
        lock (_gate) available = _available;
        if (_manager is null || available is null) return Status();

        try
        {
            await _manager.DownloadUpdatesAsync(available, cancelToken: cancellationToken);
            lock (_gate)
            {
                // A check that ran meanwhile may have replaced the release: the flag is for this one only.
                if (_available == available) _downloaded = true;
                _error = null;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            lock (_gate) _error = "Nie udało się pobrać aktualizacji. Spróbuj ponownie później.";
            Trace.TraceWarning("Update download failed: " + exception.Message);
        }

        return Status();
    }

    public void ApplyAndRestart(string[]? restartArgs = null)
    {
        // Installs only a release that was downloaded and is still the current check result.
        if (_manager is null || _available is null || !_downloaded)
            throw new InvalidOperationException("Brak pobranej aktualizacji.");

        _manager.ApplyUpdatesAndRestart(_available.TargetFullRelease, restartArgs);
    }
}
