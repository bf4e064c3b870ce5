using LorbeZo.Local.Worker;
using Velopack;

namespace LorbeZo.Desktop.Host;

/// <summary>
/// The entry point. <c>--worker …</c> runs the document worker in this same executable
/// (the API starts it that way, see App's WorkerCommand); otherwise Velopack handles its
/// install/update hooks first, then the WPF application starts.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Worker mode is checked before Velopack and WPF start, so the worker process never
        // creates the application or a window.
        if (args is ["--worker", .. var rest])
            return WorkerProgram.RunAsync(rest).GetAwaiter().GetResult();

        // Velopack handles its install and update hooks here, which can end the process before the
        // app starts.
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
