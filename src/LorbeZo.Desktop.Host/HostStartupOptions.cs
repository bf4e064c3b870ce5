using System.Globalization;

namespace LorbeZo.Desktop.Host;

/// <summary>
/// The host's own command line: <c>--self-test &lt;dir&gt;</c> [<c>--self-test-ai</c>],
/// <c>--app-data &lt;dir&gt;</c>, <c>--documents &lt;dir&gt;</c>, <c>--wait-for-pid &lt;pid&gt;</c>.
/// Anything else (e.g. Velopack's own arguments) is ignored.
/// </summary>
public sealed record HostStartupOptions(
    string? SelfTestDirectory,
    bool SelfTestAi,
    string? AppDataRoot,
    string? DocumentsRoot,
    int? WaitForPid)
{
    public static HostStartupOptions Parse(string[] args)
    {
        string? selfTest = null, appData = null, documents = null;
        var selfTestAi = false;
        int? waitForPid = null;
        for (var i = 0; i < args.Length; i++)
        {
            // A flag in the last position has no value. The when-guards then skip it, so it is
            // ignored.
            var value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--self-test" when value is not null:
                    // Only the self-test directory is made absolute; app-data and documents stay
                    // exactly as given.
                    selfTest = Path.GetFullPath(value);
                    i++;
                    break;
                // Takes no value, so i is not advanced.
                case "--self-test-ai":
                    selfTestAi = true;
                    break;
                case "--app-data" when value is not null:
                    appData = value;
                    i++;
                    break;
                case "--documents" when value is not null:
                    documents = value;
                    i++;
                    break;
                case "--wait-for-pid" when value is not null:
                    // NumberStyles.None accepts digits only. A sign, spaces or overflow leave
                    // WaitForPid null, but the value is still consumed.
                    if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var pid))
                        waitForPid = pid;
                    i++;
                    break;
            }
        }
        return new HostStartupOptions(selfTest, selfTestAi, appData, documents, waitForPid);
    }

    /// <summary>The arguments of a restarted instance: wait for this one, keep the same folders.</summary>
    public string[] RestartArgs(int pid)
    {
        var args = new List<string> { "--wait-for-pid", pid.ToString(CultureInfo.InvariantCulture) };
        // Self-test options are not carried over, so a restarted instance always runs normally.
        if (AppDataRoot is not null) args.AddRange(["--app-data", AppDataRoot]);
        if (DocumentsRoot is not null) args.AddRange(["--documents", DocumentsRoot]);
        return args.ToArray();
    }
}
