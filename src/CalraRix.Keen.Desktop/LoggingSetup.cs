/*
 * Sets up the Serilog file log. Initialize creates the logs folder, prunes old crash files, and
 * then points the global logger at rolling files. Every formatted line passes through
 * LogPrivacy.Redact on its way to those files. If no folder is given or any step throws, a note
 * goes to standard error, LogsDirectory stays null, and the app runs without a log. Shutdown
 * flushes and closes the logger.
 */
using System;
using System.IO;
using System.Linq;
using Serilog;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using Serilog.Sinks.File;

namespace CalraRix.Keen.Desktop;

internal static class LoggingSetup
{
    /// <summary>
    /// A file rolls to a new one past 10 MB as well as daily, and the sink keeps at most 7 files.
    /// </summary>
    private const long FileSizeLimitBytes = 10_000_000;
    private const int RetainedFileCountLimit = 7;
    internal static readonly TimeSpan CrashFileAge = TimeSpan.FromDays(30);
    internal const int CrashFilesKept = 10;

    private const string OutputTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

    public static string? LogsDirectory { get; private set; }

    // A log that cannot be written must not stop the app.
    public static void Initialize(string? logsDirectory)
    {
        if (logsDirectory == null)
        {
            Console.Error.WriteLine("Keen: no folder for logs; running without a log");
            return;
        }

        try
        {
            Directory.CreateDirectory(logsDirectory);
            // Crash files are pruned before logging starts, and PruneCrashFiles swallows its own
            // failures.
            PruneCrashFiles(logsDirectory, DateTime.UtcNow);
            // With shared set, several processes can append to the same file; Serilog inserts the
            // date between "keen-" and ".log".
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(
                    new RedactingTextFormatter(OutputTemplate),
                    Path.Combine(logsDirectory, "keen-.log"),
                    fileSizeLimitBytes: FileSizeLimitBytes,
                    shared: true,
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: RetainedFileCountLimit)
                .CreateLogger();
            // Set only after the logger is built, so a null value tells callers that no log is
            // being written.
            LogsDirectory = logsDirectory;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Keen: cannot write logs (" + ex.Message + "); running without a log");
        }
    }

    public static void Shutdown() => Log.CloseAndFlush();

    // A crash file is kept rather than rotated away, so each one would otherwise stay
    // until you clean the folder out.
    internal static void PruneCrashFiles(string logsDirectory, DateTime nowUtc)
    {
        FileInfo[] files;
        try
        {
            // Newest first, so a file's index counts the crash files that are newer than it.
            files = new DirectoryInfo(logsDirectory).GetFiles("crash-*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
        }
        catch
        {
            return;
        }

        for (var i = 0; i < files.Length; i++)
        {
            // A file is kept only if it is among the 10 newest and at most 30 days old. The 11th
            // newest goes even if it was written yesterday, and the newest goes if it is 31 days
            // old.
            if (i < CrashFilesKept && nowUtc - files[i].LastWriteTimeUtc <= CrashFileAge)
                continue;
            try
            {
                // A file that cannot be deleted is skipped so the rest are still tried.
                files[i].Delete();
            }
            catch
            {
            }
        }
    }

    // Paths and user names are redacted at the writer, so anything that logs an exception
    // rather than calling Redact itself cannot forget to.
    private sealed class RedactingTextFormatter : ITextFormatter
    {
        private readonly MessageTemplateTextFormatter _inner;

        public RedactingTextFormatter(string outputTemplate)
        {
            _inner = new MessageTemplateTextFormatter(outputTemplate);
        }

        public void Format(LogEvent logEvent, TextWriter output)
        {
            using var buffer = new StringWriter();
            _inner.Format(logEvent, buffer);
            // The whole formatted event, exception text included, is redacted as one string before
            // it reaches the file.
            output.Write(LogPrivacy.Redact(buffer.ToString()));
        }
    }
}
