using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using CalraRix.Pdf.Rendering.Helper;
using Serilog;

namespace CalraRix.Keen.Desktop;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        DialogTitle.ApplyIfDrawn(Styles);
        Accessibility.Register();
    }

    public App()
    {
        // Without a name, Avalonia derives it from the class ("App").
        Name = "Keen";
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // First, before anything that could fail, so a startup failure is logged as well as shown.
        GlobalExceptionHandler.RegisterUiThread();

        // Both the helper giving up and its ordinary lines are logged at warning level.
        PdfHelper.Shared.GaveUp += said => Log.Warning("PDF helper: {Said}", said);

        // Every line the helper spoke, as it spoke it.
        PdfHelper.Shared.Said += said => Log.Warning("PDF helper: {Said}", said);
        // Its download starts now, not when the first document is opened.
        PdfHelper.Shared.StartEarly();

        // Applied at launch from the theme the user chose (default: the system's); the
        // preferences dialog switches it live.
        RequestedThemeVariant = AppThemes.ToVariant(PreferencesStore.LoadTheme());

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            MainWindow? mainWindow = null;
            AgreementDialog.Body? asking = null;
            var waiting = new List<string>();
            // The UI thread's own clock records that it is free to be asked, once a second, so a
            // busy one answers "busy" instead of taking the files.
            var heartbeat = new UiHeartbeat();
            // Runs at Normal priority on the UI dispatcher, so the beat stops while that thread is
            // blocked.
            new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal,
                (_, _) => heartbeat.Beat()).Start();
            Program.Instance?.StartListening(paths =>
            {
                // Returning false makes the request report busy instead of being accepted and left
                // waiting in a stalled queue.
                if (!heartbeat.IsAlive)
                {
                    return false;
                }
                // The listener's callback comes from another thread; the window and the waiting
                // list are touched only on the UI thread.
                Dispatcher.UIThread.Post(ReceiveFiles);
                return true;

                // Until a window exists (the license is asking), the request waits for it.
                void ReceiveFiles()
                {
                    if (mainWindow is not null)
                    {
                        mainWindow.OpenFromElsewhere(paths);
                        return;
                    }

                    // Requests that arrive while the agreement is showing are queued, and the
                    // dialog is brought forward so the user sees what is holding them.
                    waiting.AddRange(paths);
                    asking?.Window.Activate();
                }
            });

            if (Agreement.IsAccepted())
            {
                mainWindow = new MainWindow(Program.StartupFiles);
                desktop.MainWindow = mainWindow;
            }
            else
            {
                // No main window exists yet. This keeps the app alive until the agreement is
                // answered, and it is reset once the main window exists.
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // Fire and forget: the method handles its own outcome, including shutting down.
                _ = AskFirstRunAgreement();
            }

            async System.Threading.Tasks.Task AskFirstRunAgreement()
            {
                // The license comes before everything else.
                var accepted = await AgreementDialog.AskAsync(
                    Agreement.MarkAccepted, Agreement.Text(null), shown: body => asking = body);
                // Cleared before any new window exists, so requests in between are queued and do
                // not activate a closed dialog.
                asking = null;
                Log.Information(
                    accepted ? "Agreement {Version} accepted" : "Agreement {Version} declined, closing", "1.0");
                if (!accepted)
                {
                    desktop.Shutdown();
                    return;
                }

                // Files that asked to open while the agreement was still showing open, in order.
                var pending = new List<string>();
                pending.AddRange(Program.StartupFiles);
                // Startup files open first. Queued paths that repeat a startup file are dropped;
                // Except also removes duplicates among the queued paths.
                pending.AddRange(waiting.Except(Program.StartupFiles));
                mainWindow = new MainWindow(pending);
                desktop.MainWindow = mainWindow;
                // From here on, closing the last window ends the app again.
                desktop.ShutdownMode = ShutdownMode.OnLastWindowClose;
                mainWindow.Show();
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
