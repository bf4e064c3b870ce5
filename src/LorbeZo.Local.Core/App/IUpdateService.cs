namespace LorbeZo.Local.Core.App;

/// <summary>
/// The in-place update of the installation: check for a newer version, download it,
/// and apply it with a restart.
/// </summary>
public interface IUpdateService
{
    /// <summary>What is known about updates right now, without asking anyone.</summary>
    UpdateStatus Status();

    /// <summary>Asks whether a newer version is available.</summary>
    Task<UpdateStatus> CheckAsync(CancellationToken cancellationToken);

    /// <summary>Downloads the newer version so it can be applied.</summary>
    Task<UpdateStatus> DownloadAsync(CancellationToken cancellationToken);

    /// <summary>Applies a downloaded version and starts it with <paramref name="restartArgs"/>.</summary>
    void ApplyAndRestart(string[]? restartArgs = null);
}
