using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using LorbeZo.Local.Core.App;

namespace LorbeZo.Desktop.Host;

/// <summary>The window side of <see cref="IAppHost"/>: restart of the whole program and the folder picker.</summary>
public sealed class DesktopAppHost(Dispatcher dispatcher) : IAppHost
{
    /// <summary>Starts a new instance that waits for this one to exit (App.OnStartup), then shuts this one down.</summary>
    public void Restart()
    {
        // Element 0 of GetCommandLineArgs is the program itself, so it is dropped before parsing.
        var startup = HostStartupOptions.Parse(Environment.GetCommandLineArgs()[1..]);
        var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
        foreach (var argument in startup.RestartArgs(Environment.ProcessId))
            start.ArgumentList.Add(argument);
        // The new process starts first and waits, up to a bound, for this PID to exit before it
        // builds its own API.
        Process.Start(start);
        // BeginInvoke queues the shutdown instead of running it inside the caller.
        dispatcher.BeginInvoke(() => Application.Current.Shutdown());
    }

    /// <summary>
    /// Invoke blocks the calling thread until the dialog closes. Returns null when the dialog is
    /// cancelled.
    /// </summary>
    public string? PickFolder(string title, string initialPath) => dispatcher.Invoke(() =>
    {
        var dialog = new OpenFolderDialog { Title = title, InitialDirectory = initialPath };
        return dialog.ShowDialog(Application.Current.MainWindow) == true ? dialog.FolderName : null;
    });
}
