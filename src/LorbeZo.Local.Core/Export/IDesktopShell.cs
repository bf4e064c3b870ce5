namespace LorbeZo.Local.Core.Export;

/// <summary>
/// The host's say about the desktop around the application, and deliberately nothing more.
/// </summary>
public interface IDesktopShell
{
    /// <summary>
    /// Opens the folder with the chosen file selected, for the owner browsing to what was made.
    /// Best effort: a desktop that refuses it answers nothing, and that is the end of it.
    /// </summary>
    void RevealInFolder(string path);

    /// <summary>The host's yes on a mail link, never the link's.</summary>
    bool OpenMail(Uri mailto);
}
