using System.Diagnostics;
using System.Linq;

namespace CalraRix.Keen.Desktop;

/// <summary>Shows a saved picture where it is, for the notice an export leaves behind.</summary>
internal static class FileManager
{
    /// <summary>Selects the file, so the folder opens with it already selected.</summary>
    public static void ShowInFolder(string path)
    {
        // On Windows Explorer selects the file itself; elsewhere the session bus is asked first,
        // with the folder as fallback.
        if (OperatingSystem.IsWindows())
        {
            TryStart(ExplorerSelect(path));
            return;
        }

        // Asking the file manager over the session bus may block for a moment, so it runs off the calling thread. When it does not answer, the folder opens instead.
        Task.Run(() =>
        {
            if (!TryRun(ShowItems(path)))
            {
                // The full path is taken first so a relative path still has a parent folder; a
                // root path has none, and then nothing opens.
                var folder = Path.GetDirectoryName(Path.GetFullPath(path));
                if (folder is not null)
                {
                    TryStart(XdgOpen(folder));
                }
            }
        });
    }

    /// <summary>Opens the folder its pictures were written to.</summary>
    public static void OpenFolder(string folder) => TryStart(OperatingSystem.IsWindows() ? ExplorerOpen(folder) : XdgOpen(folder));

    internal static ProcessStartInfo ExplorerSelect(string path) => new("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true };

    internal static ProcessStartInfo ExplorerOpen(string folder) => new("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true };

    /// <summary>
    /// ArgumentList passes the folder as one argument, so spaces and quotes in it need no escaping.
    /// </summary>
    internal static ProcessStartInfo XdgOpen(string folder) => new("xdg-open") { UseShellExecute = false, ArgumentList = { folder } };

    /// <summary>
    /// Asks the file manager's session bus service to show the file: a list of file URIs and an empty startup id.
    /// </summary>
    internal static ProcessStartInfo ShowItems(string path)
    {
        var start = new ProcessStartInfo("dbus-send") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // The trailing "string:" is the empty startup id that ShowItems expects after the list of
        // URIs.
        foreach (var argument in new[]
        {
            "--session",
            "--print-reply",
            "--reply-timeout=5000",
            "--dest=org.freedesktop.FileManager1",
            "/org/freedesktop/FileManager1",
            "org.freedesktop.FileManager1.ShowItems",
            "array:string:" + FileUri(path),
            "string:",
        })
        {
            start.ArgumentList.Add(argument);
        }

        return start;
    }

    internal static string FileUri(string path) => "file://" + string.Join('/', Path.GetFullPath(path).Split('/').Select(Uri.EscapeDataString));

    private static void TryStart(ProcessStartInfo start)
    {
        try
        {
            Process.Start(start)?.Dispose();
        }
        catch
        {
            // There is nothing left to try.
        }
    }

    /// <summary>True when the manager answered, and did it.</summary>
    private static bool TryRun(ProcessStartInfo start)
    {
        try
        {
            using var process = Process.Start(start);
            if (process is null)
            {
                return false;
            }

            // The bus call has a 5000 ms reply timeout, so this wait is bounded by it when the
            // service does not answer.
            process.WaitForExit();
            // Exit code 0 is taken to mean the file manager answered and showed the file; anything
            // else makes the caller open the folder.
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }
}
