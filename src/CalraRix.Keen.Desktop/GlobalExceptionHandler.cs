using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Serilog;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Keeps an exception from killing the process without saying anything.
/// </summary>
/// <remarks>
/// Three doors an exception comes out of, and each needs its own handler: Avalonia's window-thread dispatcher catches only its own work, AppDomain.UnhandledException catches everything else just before termination, and TaskScheduler only announces abandoned tasks when they are finalized.
/// </remarks>
internal static class GlobalExceptionHandler
{
    private static bool _earlyRegistered;
    private static bool _uiRegistered;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    /// <summary>Hooks what needs nothing of the interface, so it is ready before the first window is built.</summary>
    public static void RegisterEarly()
    {
        // Registering twice would attach each handler twice and report every error twice.
        if (_earlyRegistered)
        {
            return;
        }

        _earlyRegistered = true;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandled;
        TaskScheduler.UnobservedTaskException += OnUnobservedTask;
    }

    /// <summary>Hooks the window's thread, which does not exist before the interface starts.</summary>
    public static void RegisterUiThread()
    {
        if (_uiRegistered)
        {
            return;
        }

        _uiRegistered = true;
        Dispatcher.UIThread.UnhandledException += OnDispatcherUnhandled;
    }

    private static void OnAppDomainUnhandled(object sender, UnhandledExceptionEventArgs e)
    {
        var ex = e.ExceptionObject as Exception;
        // Logging may itself fail while the process is dying; every step here is guarded so the
        // later ones still run.
        try
        {
            Log.Fatal(ex, "Unhandled exception (terminating: {Terminating})", e.IsTerminating);
        }
        catch
        {
        }

        // The interface cannot be relied on from here, so the report goes to a file and a native message box.
        var crashFile = WriteCrashFile(ex);

        try
        {
            // Flushed before the message box, which blocks until dismissed, so the log is on disk
            // even if the process is killed meanwhile.
            Log.CloseAndFlush();
        }
        catch
        {
        }

        // A non-terminating exception is only logged and written to the crash file, with no
        // message box.
        if (e.IsTerminating)
        {
            ShowNativeErrorBox(FatalMessage(crashFile));
        }
    }

    /// <summary>What the form says when the program is about to close, and where the report was put if it was.</summary>
    internal static string FatalMessage(string? crashFile) =>
        "Keen ran into an error it cannot recover from and will close.\n\n" +
        "Your files are as you last saved them. Changes made since then are lost." +
        (crashFile is null ? string.Empty : "\n\nA crash report was saved to:\n" + crashFile);

    private static void OnUnobservedTask(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Marking the exception observed stops it from ending the process under a policy that
        // escalates unobserved exceptions.
        e.SetObserved();

        // An exception the window's thread handler already logged can come back here as unobserved; it is not written twice.
        var reported = Volatile.Read(ref _lastDispatcherException);
        // Compared by reference, so only the very same exception object is skipped, not an
        // equal-looking one.
        if (reported is not null && e.Exception.InnerExceptions.Any(inner => ReferenceEquals(inner, reported)))
        {
            return;
        }

        try
        {
            Unobserved.Report(e.Exception, Log.Logger);
        }
        catch
        {
        }
    }

    /// <summary>Reports the tasks nobody looked at.</summary>
    private static readonly UnobservedTaskReport Unobserved = new();

    /// <summary>
    /// The last error the window's thread threw and this handler wrote down, so the task scheduler reporting the same exception again as unobserved can be skipped.
    /// </summary>
    private static Exception? _lastDispatcherException;

    private static void OnDispatcherUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            Log.Error(e.Exception, "Unhandled exception on the window's thread");
        }
        catch
        {
        }

        // Marked handled so the dispatcher keeps running; the person sees the dialog instead of
        // the program closing.
        e.Handled = true;
        Volatile.Write(ref _lastDispatcherException, e.Exception);
        // Captured into a local so the posted dialog shows this exception, whatever is written
        // into the shared field later.
        var captured = e.Exception;
        // Posted rather than shown now, so the dialog opens after the current dispatcher work has
        // unwound.
        Dispatcher.UIThread.Post(() => ShowErrorDialogAsync(captured));
    }

    private static async Task ShowErrorDialogAsync(Exception ex)
    {
        try
        {
            var owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            // A hidden main window cannot own a dialog, so the dialog then opens without an owner.
            await ErrorDialog.Show(owner is not null && owner.IsVisible ? owner : null, ex);
        }
        catch (Exception dialogError)
        {
            try
            {
                Log.Error(dialogError, "Could not show the error dialog");
            }
            catch
            {
            }
        }
    }

    /// <summary>Returns the path of the file it wrote, so the message box can point at it even though the interface cannot be asked anything at that point.</summary>
    private static string? WriteCrashFile(Exception? ex)
    {
        try
        {
            var dir = LoggingSetup.LogsDirectory;
            if (dir is null)
            {
                return null;
            }

            Directory.CreateDirectory(dir);
            // Names go down to the second, so two crashes in the same second write to the same
            // file.
            var path = Path.Combine(dir, $"crash-{DateTime.UtcNow:yyyyMMdd-HHmmss}.log");
            File.WriteAllText(
                path,
                $"Keen crash report\nUTC: {DateTime.UtcNow:O}\n" +
                $"{ErrorReport.SystemFacts()}\n" +
                $"{(ex is null ? "No exception object." : LogPrivacy.Redact(ex.ToString()))}\n");
            return path;
        }
        catch
        {
            return null;
        }
    }

    private static void ShowNativeErrorBox(string text)
    {
        if (!OperatingSystem.IsWindows())
        {
            ShowLinuxErrorBox(text);
            return;
        }

        try
        {
            // No owner window, since the interface may already be gone; topmost keeps the box from
            // opening behind other windows.
            _ = MessageBoxW(nint.Zero, text, "Keen", 0x10 /*MB_ICONHAND*/ | 0x40000 /*MB_TOPMOST*/);
        }
        catch
        {
        }
    }

    /// <summary>Writes the message to standard error, then tries the usual dialog programs until one shows it.</summary>
    private static void ShowLinuxErrorBox(string text)
    {
        try
        {
            // Standard error comes first, so the message is written even when no dialog program is
            // present.
            Console.Error.WriteLine("Keen: " + text);
        }
        catch
        {
        }

        // Without a display the dialog programs cannot show anything, so they are skipped.
        var hasDisplay = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) ||
            !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));

        // zenity and kdialog exit with 0 on OK and 1 when dismissed; both mean the message was shown.
        foreach (var (program, args, success, needsDisplay) in LinuxErrorBoxCommands(text))
        {
            if (needsDisplay && !hasDisplay)
            {
                continue;
            }

            try
            {
                var start = new ProcessStartInfo(program) { UseShellExecute = false };
                foreach (var arg in args)
                {
                    start.ArgumentList.Add(arg);
                }

                using var process = Process.Start(start);
                if (process is null)
                {
                    continue;
                }

                process.WaitForExit();
                // Each program lists its own exit codes that mean the message was shown; any other
                // code moves on to the next program.
                if (Array.IndexOf(success, process.ExitCode) >= 0)
                {
                    return;
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>The programs asked, in order, with their arguments, the exit statuses that mean the message was shown, and whether they need a display.</summary>
    internal static IReadOnlyList<(string Program, string[] Args, int[] Success, bool NeedsDisplay)> LinuxErrorBoxCommands(string text) =>
    [
        ("zenity", ["--error", "--no-markup", "--title=Keen", "--text", text], [0, 1], true),
        ("kdialog", ["--title", "Keen", "--error", text], [0, 1], true),

        // A notification is shown by the notification daemon and stays on screen after the process is gone.
        ("notify-send", ["--urgency=critical", "--app-name=Keen", "Keen", text], [0], false),
    ];
}
