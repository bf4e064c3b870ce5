/*
 * Performs Windows shell actions: opening Explorer with a file selected, and passing a mailto link
 * to the registered mail handler. OpenMail first asks the shell through AssocQueryString whether
 * an executable is registered for mailto's open verb. It returns false instead of launching when
 * none is or the launch throws.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using LorbeZo.Local.Core.Export;

namespace LorbeZo.Desktop.Host;

public sealed class WindowsDesktopShell : IDesktopShell
{
    [DllImport("shlwapi.dll", EntryPoint = "AssocQueryStringW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int AssocQueryString(int flags, int str, string assoc, string? extra, StringBuilder? output, ref uint outputLength);

    private const int AssocStrExecutable = 2;

    public void RevealInFolder(string path)
    {
        // Explorer starts directly, without the shell, and the quotes keep a path with spaces as
        // one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
        {
            UseShellExecute = false,
        });
    }

    public bool OpenMail(Uri mailto)
    {
        if (!HasMailClient())
        {
            return false;
        }
        try
        {
            Process.Start(new ProcessStartInfo(mailto.OriginalString) { UseShellExecute = true });
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private static bool HasMailClient()
    {
        uint size = 0;
        // With a null buffer the call only reports the needed length, in characters, through size.
        var probe = AssocQueryString(0, AssocStrExecutable, "mailto", "open", null, ref size);
        if (probe != /*S_FALSE: size returned*/ 1 && probe != /*S_OK*/ 0)
        {
            return false;
        }
        var output = new StringBuilder((int)size);
        // Only S_OK together with a non-empty executable path counts as a mail client.
        return AssocQueryString(0, AssocStrExecutable, "mailto", "open", output, ref size) == 0
            && output.Length > 0;
    }
}
