using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Opens a link in the system's handler: on Linux by starting xdg-open directly and reporting
/// whether it could be started, elsewhere through the owner's launcher.
/// </summary>
internal static class LinkLauncher
{
    public static async Task<bool> OpenAsync(TopLevel owner, Uri address)
    {
        // On Linux the owner's launcher is not used; xdg-open is started directly.
        if (OperatingSystem.IsLinux())
        {
            // Start() already reports whether a handler came up.
            return Start(address);
        }

        // Elsewhere the result is whatever the platform launcher reports.
        return await owner.Launcher.LaunchUriAsync(address);
    }

    internal static bool Start(Uri address, string program = "xdg-open")
    {
        // Without the shell, and with the URI as a single list argument, its characters reach the
        // program unchanged and are never split or interpreted.
        var info = new ProcessStartInfo(program) { UseShellExecute = false };
        info.ArgumentList.Add(address.AbsoluteUri);
        try
        {
            // Disposing releases only the process handle; the started program keeps running.
            using var opened = Process.Start(info);
            // True means the program started, not that the link was shown.
            return opened is not null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // The handler could not be run at all.
            return false;
        }
    }
}
