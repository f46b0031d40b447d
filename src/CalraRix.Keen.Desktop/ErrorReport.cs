using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Serilog;

namespace CalraRix.Keen.Desktop;

/// <summary>The zip to attach when something goes wrong: how the computer looks, and the logs. It is only
/// written to a file the user picks.</summary>
internal static class ErrorReport
{
    /// <summary>The version and how the computer looks, one fact a line.</summary>
    public static string SystemFacts() =>
        new StringBuilder()
            .Append("Keen: ")
            .Append(Version())
            .Append('\n')
            .Append("OS: ")
            .Append(RuntimeInformation.OSDescription)
            .Append('\n')
            .Append(".NET: ")
            .Append(Environment.Version)
            .Append('\n')
            .Append("Architecture: ")
            .Append(RuntimeInformation.ProcessArchitecture)
            .Append('\n')
            .Append("Drawing: ")
            .Append(Program.DrawsWithOpenGL ? "graphics card" : "software")
            .Append('\n')
            .Append("Settings folder: ")
            .Append(SettingsFolder.Path is null ? "none" : "yes")
            .Append('\n')
            .ToString();

    /// <summary>Keen's version without the build id after a <c>+</c>.</summary>
    public static string Version()
    {
        // The informational version may be missing, so each step falls back: the assembly version,
        // then "unknown".
        var informational = typeof(ErrorReport)
            .Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // For example, "1.4.0+abc123" becomes "1.4.0".
        var v = informational?.Split('+')[0];
        return v ?? (typeof(ErrorReport).Assembly.GetName().Version?.ToString() ?? "unknown");
    }

    /// <summary>Writes the report synchronously; the caller has already decided where it goes. The log files
    /// are opened shared, since the logger may still be writing into them.</summary>
    public static void Build(string zipPath, string? logsDirectory)
    {
        // FileMode.Create replaces any file already at the chosen path.
        using var stream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);

        // The writer is disposed before the logs are added, so report.txt is complete and its
        // entry is closed before the next entry is created. UTF-8 is written without a byte order
        // mark.
        using (var report = new StreamWriter(zip.CreateEntry("report.txt").Open(), new UTF8Encoding(false)))
        {
            report.Write("Keen error report\n");
            report.Write($"Made (UTC): {DateTime.UtcNow:O}\n");
            report.Write(SystemFacts());

            if (logsDirectory is null)
                report.Write("\nKeen had no folder for logs, so none are included.\n");
        }

        // A folder that is set but does not exist yet gives a report with only report.txt.
        if (logsDirectory is null || !Directory.Exists(logsDirectory))
            return;

        // Sorted so that the log entries appear in a stable name order in the zip.
        foreach (var path in Directory.EnumerateFiles(logsDirectory).Order())
        {
            // ReadWrite and Delete sharing let the logger keep writing or rolling the file while
            // it is copied.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var entry = zip.CreateEntry("logs/" + Path.GetFileName(path)).Open();
            file.CopyTo(entry);
        }
    }

    /// <summary>
    /// Returns null when nothing was picked, and otherwise a message for the user on success or
    /// failure.
    /// </summary>
    public static async Task<string?> SaveAsync(Window owner)
    {
        var documents = await owner.StorageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Documents);

        var target = await owner.StorageProvider.SaveFilePickerAsync(
            new FilePickerSaveOptions
            {
                Title = "Save error report",
                SuggestedFileName = $"Keen-error-report-{DateTime.Now:yyyy-MM-dd-HHmm}.zip",
                SuggestedStartLocation = documents,
                DefaultExtension = "zip",
                FileTypeChoices = [new FilePickerFileType("ZIP archive") { Patterns = ["*.zip"] }],
            }
        );

        // Cancelled, or a location with no local path.
        var path = target?.TryGetLocalPath();

        if (path is null)
            return null;

        try
        {
            // Zipping runs off the UI thread so the dialog keeps responding while the logs are
            // copied.
            await Task.Run(() => Build(path, LoggingSetup.LogsDirectory));
        }
        catch (Exception ex)
        {
            // Any failure is logged and turned into a message rather than thrown into the click
            // handler.
            Log.Warning(ex, "Could not save an error report");
            return "Could not save the error report: " + ex.Message;
        }

        Log.Information("Saved an error report");
        FileManager.ShowInFolder(path);

        return "Error report saved. Look through it before you send it to hello@viewer-support.example.";
    }
}
