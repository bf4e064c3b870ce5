namespace LorbeZo.Local.Core.App;

/// <summary>What is known about updates: the running version, the channel and a newer version, if any.</summary>
public sealed record UpdateStatus(
    string CurrentVersion,
    string Channel,
    bool Supported,
    string? AvailableVersion,
    string? ReleaseNotes,
    bool Downloaded,
    DateTimeOffset? CheckedAt,
    string? Error);

/// <summary>
/// The updates of an installation that has no update source (the API run alone): nothing
/// is offered, so a check finds nothing and there is nothing to apply.
/// </summary>
public sealed class NoUpdates(string version) : IUpdateService
{
    /// <summary>
    /// Supported is false and the available version, notes, download flag, check time and error are
    /// all empty.
    /// </summary>
    public UpdateStatus Status() => new(version, "stabilny", false, null, null, false, null, null);

    /// <summary>
    /// Checking never finds anything: it returns the same fixed status.
    /// </summary>
    public Task<UpdateStatus> CheckAsync(CancellationToken cancellationToken) => Task.FromResult(Status());

    public Task<UpdateStatus> DownloadAsync(CancellationToken cancellationToken) => Task.FromResult(Status());

    /// <summary>
    /// Always throws: there is never an update to apply.
    /// </summary>
    public void ApplyAndRestart(string[]? restartArgs = null) =>
        throw new InvalidOperationException("Ta instalacja nie ma źródła aktualizacji.");
}
