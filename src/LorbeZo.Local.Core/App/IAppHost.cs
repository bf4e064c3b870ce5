namespace LorbeZo.Local.Core.App;

/// <summary>
/// The capabilities the Core needs from its host that are not part of any repository:
/// restart of the process as a whole and picking a folder. Abstract so Core never references
/// the WPF application lifetime directly; the chrome only.
/// </summary>
public interface IAppHost
{
    /// <summary>Relaunches the application from scratch. The current process terminates during the call.</summary>
    void Restart();

    /// <summary>Opens a folder-picking dialog and returns the chosen path, or <c>null</c>
    /// if the user canceled. <paramref name="initialPath"/> (may be empty) is the
    /// starting location. The Core asks the chrome instead of referencing WPF's
    /// folder dialog.</summary>
    string? PickFolder(string title, string initialPath);
}
