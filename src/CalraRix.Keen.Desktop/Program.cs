using System.IO;
using System.Runtime.InteropServices;
using CalraRix.Pdf.Rendering.Helper;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Logging;
using Serilog;
using Velopack;

namespace CalraRix.Keen.Desktop;

internal static class Program
{
    public static SingleInstance? Instance { get; private set; }

    /// <summary>The files named on the command line, already made absolute and checked to exist.</summary>
    public static IReadOnlyList<string> StartupFiles { get; private set; } = Array.Empty<string>();

    // Lets any process take the foreground next, so the running Keen can bring its window
    // forward when a second copy hands it files.
    private const uint AnyProcess = 0xFFFFFFFFu;

    /// <summary>The window class Keen's windows carry on X11.</summary>
    internal const string WindowClass = "CalraRix.Keen";

    /// <summary>
    /// Windows only; calling it elsewhere would fail to load user32.dll, so the call is guarded.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(uint processId);

    [STAThread]
    public static void Main(string[] args)
    {
        // A hidden mode the app runs itself in for PDFium's work, which needs none of the
        // window's setup.
        if (args.Length != 0 && args[0] == "--pdf-helper")
        {
            // Exit carries the helper's code to the parent process, and the return after it is
            // never reached.
            Environment.Exit(HelperHost.Run(args));
            return;
        }

        var velopack = VelopackApp.Build();
        if (OperatingSystem.IsWindows())
        {
            velopack = velopack
                .OnAfterInstallFastCallback(_ => WindowsFileTypes.Installed())
                .OnAfterUpdateFastCallback(_ => WindowsFileTypes.Installed())
                .OnBeforeUninstallFastCallback(_ =>
                {
                    WindowsFileTypes.Uninstalling();
                    LocalFolderCleanup.Uninstalling();
                });
        }
        // Runs before logging or the single instance, since install and uninstall hooks exit the
        // process here.
        velopack.Run();

        // Where HarfBuzz is, before anything of Keen's loads it: the loader can only be
        // captured once.
        var harfBuzzReason = HarfBuzzIsolation.Preload();

        // Logging is kept until the very end, even if the window fails to start.
        LoggingSetup.Initialize(SettingsFolder.Logs);
        // Registered once logging exists, so early failures reach the log.
        GlobalExceptionHandler.RegisterEarly();   // the main window's is attached after it exists

        // What Keen is running on, to the log first of all.
        Log.Information("Keen {Version} starting: {OS}, .NET {Runtime}, {Architecture}",
                        ErrorReport.Version(), RuntimeInformation.OSDescription,
                        Environment.Version, RuntimeInformation.ProcessArchitecture.ToString());
        if (SettingsFolder.Path is null)
            Log.Warning("No settings folder: nothing will be remembered this time");
        if (harfBuzzReason is not null)
        {
            Console.Error.WriteLine("Keen: HarfBuzz not isolated: " + harfBuzzReason);
            Log.Warning("HarfBuzz not isolated: {Reason}", harfBuzzReason);
        }

        // What was asked for, to the files that are there: anything else is nothing to open.
        // Read before the single instance check, since a second copy hands exactly these over.
        StartupFiles = args.Where(File.Exists).Select(Path.GetFullPath).ToList();

        var folder = SingleInstance.DefaultFolder();
        if (folder is not null)
        {
            // Anything but Running means this process owns the instance and carries on to open a
            // window.
            if (SingleInstance.TryAcquire(folder, out var single) == SingleInstance.Outcome.Running)
            {
                // The running instance, if it is there to answer: let it come forward, then hand
                // the files over and go.
                if (OperatingSystem.IsWindows())
                    AllowSetForegroundWindow(AnyProcess);
                // Blocks startup for at most five seconds waiting on the other process.
                if (SingleInstance.TrySendAsync(folder, StartupFiles,
                                                TimeSpan.FromSeconds(5)).GetAwaiter().GetResult())
                {
                    Log.Information("Handed {Count} file(s) to the running Keen", StartupFiles.Count);
                    // This process returns before Avalonia starts, so logging is flushed here
                    // rather than in the finally below.
                    LoggingSetup.Shutdown();
                    return;
                }

                Console.Error.WriteLine("Keen: the running Keen did not answer; opening a window of its own");
                Log.Warning("The running Keen did not answer; opening a window of its own");
            }
            // Set even when the handover failed, so whatever TryAcquire gave back is disposed on
            // exit.
            Instance = single;
        }

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Runs even if Avalonia throws, so the instance is released and the log flushed.
            Instance?.Dispose();
            Log.Information("Keen closing");
            LoggingSetup.Shutdown();
        }
    }

    /// <summary>Whether this run draws with the graphics card.</summary>
    public static bool DrawsWithOpenGL { get; private set; }

    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>()
            .UsePlatformDetect();
        // Linux draws in software unless the preferences ask for the graphics card.
        DrawsWithOpenGL = !OperatingSystem.IsLinux() || PreferencesStore.LoadUseOpenGL();
        var x11 = new X11PlatformOptions { WmClass = WindowClass };
        if (!DrawsWithOpenGL)
            x11.RenderingMode = [Avalonia.X11RenderingMode.Software];
        builder = builder.With(x11);
        Log.Information("Drawing with {Mode}", DrawsWithOpenGL ? "the graphics card" : "software");

        Logger.Sink = new AvaloniaLog(null);
        return builder;
    }
}
