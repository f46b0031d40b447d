/*
 * On Windows only, this removes what Keen leaves in the folder that SettingsFolder resolves under
 * local application data: the logs folder, the lock and socket files, and then the folder itself
 * if it is empty. Each removal runs on its own through Try, so one failure is written to standard
 * error and the later steps still run. Links are never followed into their targets.
 */
using System;
using System.IO;
using System.Linq;

namespace CalraRix.Keen.Desktop;

internal static class LocalFolderCleanup
{
    public static void Uninstalling()
    {
        if (!OperatingSystem.IsWindows())
            return;

        var folder = SettingsFolder.Resolve(SettingsFolder.ApplicationData(Environment.SpecialFolder.LocalApplicationData));
        if (folder != null)
            Remove(folder);
    }

    public static void Remove(string folder)
    {
        try
        {
            // A linked folder is left alone, so deletion never reaches the folder it points to.
            if (IsLink(folder))
                return;
            if (!Directory.Exists(folder))
                return;

            var logs = Path.Combine(folder, "logs");
            Try(() =>
            {
                // A linked logs folder is deleted as a link only, without recursing into its
                // target.
                if (IsLink(logs))
                    Directory.Delete(logs);
                else if (Directory.Exists(logs))
                    Directory.Delete(logs, recursive: true);
            });
            Try(() => File.Delete(Path.Combine(folder, "Keen.lock")));
            Try(() => File.Delete(Path.Combine(folder, "Keen.sock")));
            Try(() =>
            {
                // The folder is removed only when nothing else is left in it, so files this code
                // did not name survive.
                if (!Directory.EnumerateFileSystemEntries(folder).Any())
                    Directory.Delete(folder);
            });
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Keen: could not tidy its local folder: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static bool IsLink(string path)
    {
        var info = new DirectoryInfo(path);
        // True only for an existing directory that is a link or reparse point; a missing path
        // gives false.
        return info.Exists && (info.LinkTarget != null || info.Attributes.HasFlag(FileAttributes.ReparsePoint));
    }

    private static void Try(Action step)
    {
        try
        {
            step();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Keen: left in its local folder: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
