/*
 * Covers preferences from end to end, and the error report. Settings changed in the Settings
 * dialog must reach the preferences file and come back in a fresh MainWindow. Damaged or unknown
 * stored values must fall back to defaults. ErrorReport.Build must zip a summary and the logs,
 * including one still open for writing. Tests that touch the preferences file delete it
 * afterwards, so later tests start from defaults.
 */
using System.IO.Compression;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Avalonia.Threading;
using CalraRix.Keen.Desktop;
using CalraRix.Pdf.Viewer;

namespace Keen.Tests;

public sealed class SettingsAndReportTests
{
    private static string PreferencesFile => SettingsFolder.File("preferences.json")!;

    /// <summary>
    /// Reads the private _settings field by reflection, to see what a new window took from the
    /// preferences.
    /// </summary>
    private static PdfViewSettings SettingsOf(MainWindow window) =>
        (PdfViewSettings)typeof(MainWindow).GetField("_settings", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;

    [AvaloniaFact]
    public void Settings_chosen_in_the_dialog_are_in_preferences_and_in_the_next_window()
    {
        // The theme is kept so the finally block can restore it, since choosing Dark below changes
        // it for the whole application.
        var theme = Application.Current!.RequestedThemeVariant;
        var window = new MainWindow();
        window.Show();
        try
        {
            // The app menu's Settings… item, as the program wires it.
            typeof(MainWindow).GetMethod("OnSettings", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(window, [null, new RoutedEventArgs()]);
            Dispatcher.UIThread.RunJobs();
            var dialog = Assert.Single(window.OwnedWindows);
            var boxes = dialog.GetLogicalDescendants().OfType<CheckBox>().ToList();
            var lists = dialog.GetLogicalDescendants().OfType<ComboBox>().ToList();

            boxes[0].IsChecked = false;                 // check every save page by page
            boxes[1].IsChecked = false;                 // continue where you left off
            boxes[2].IsChecked = true;                  // draw with the graphics card (Linux)
            // The indices come from the enum values, so these lines assume each list's items
            // follow its enum's order.
            lists[0].SelectedIndex = (int)StartZoom.ActualSize;
            lists[1].SelectedIndex = (int)PageSpread.TwoCoverAlone;
            lists[2].SelectedIndex = (int)AppTheme.Dark;
            // The theme is in force at once.
            Assert.Equal(ThemeVariant.Dark, Application.Current.RequestedThemeVariant);
            // Padded on purpose: the next window reads it back trimmed, as "Ann Author".
            dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = "  Ann Author ";
            dialog.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Close")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            Assert.Empty(window.OwnedWindows);

            // Enums are stored by member name, which the damaged-file test also relies on.
            Assert.Contains("\"StartZoom\":\"ActualSize\"", File.ReadAllText(PreferencesFile));
            // The next start reads them back.
            var next = SettingsOf(new MainWindow());
            Assert.False(next.CheckSavesPageByPage);
            Assert.Equal(StartZoom.ActualSize, next.StartZoom);
            Assert.Equal(PageSpread.TwoCoverAlone, next.StartSpread);
            Assert.Equal("Ann Author", next.NoteAuthor);
            Assert.False(PreferencesStore.LoadContinueWhereLeftOff());
            Assert.True(PreferencesStore.LoadUseOpenGL());
            Assert.Equal(AppTheme.Dark, PreferencesStore.LoadTheme());
        }
        finally
        {
            window.Close();
            // Deleting the file returns later tests, and later windows, to default preferences.
            File.Delete(PreferencesFile);
            Application.Current.RequestedThemeVariant = theme;
        }
    }

    [AvaloniaFact]
    public void A_damaged_or_unknown_preference_is_the_default()
    {
        try
        {
            // Cut off mid-string, the JSON cannot be read, yet both loads still answer their
            // default, true.
            File.WriteAllText(PreferencesFile, "{\"StartZoom\":\"Fit");
            Assert.True(PreferencesStore.LoadCheckSavesPageByPage());
            Assert.True(PreferencesStore.LoadContinueWhereLeftOff());

            // Saving over a damaged file keeps what is saved; a name no member has reads as the default.
            PreferencesStore.SaveCheckSavesPageByPage(false);
            // Swaps the stored StartZoom for a name no member has, which must then read as the
            // default, PageWidth.
            File.WriteAllText(PreferencesFile, File.ReadAllText(PreferencesFile).Replace("\"StartZoom\":null", "\"StartZoom\":\"Huge\""));
            Assert.False(PreferencesStore.LoadCheckSavesPageByPage());
            Assert.Equal(StartZoom.PageWidth, PreferencesStore.LoadStartZoom());
        }
        finally
        {
            File.Delete(PreferencesFile);
        }
    }

    [Fact]
    public void The_error_report_holds_the_facts_and_the_logs_being_written()
    {
        var folder = Directory.CreateTempSubdirectory("keen-report-").FullName;
        var logs = Directory.CreateDirectory(Path.Combine(folder, "logs")).FullName;
        var zip = Path.Combine(folder, "report.zip");
        try
        {
            // The logger still has today's file open for writing.
            using (var log = new FileStream(Path.Combine(logs, "keen-1.log"), FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                // Written through a handle that shares only reading, as a logger's would be. Flush
                // puts the line on disk before the report copies it.
                log.Write("[ERR] Unhandled exception\n"u8);
                log.Flush();
                File.WriteAllText(Path.Combine(logs, "keen-0.log"), "older\n");

                // Build runs inside the using block, while keen-1.log is still held open for
                // writing.
                ErrorReport.Build(zip, logs);
            }

            using (var report = ZipFile.OpenRead(zip))
            {
                // keen-0.log comes before keen-1.log in the zip, although it was created second.
                Assert.Equal(["report.txt", "logs/keen-0.log", "logs/keen-1.log"], report.Entries.Select(e => e.FullName));
                var text = new StreamReader(report.GetEntry("report.txt")!.Open()).ReadToEnd();
                Assert.StartsWith("Keen error report\n", text);
                Assert.Contains("Keen: " + ErrorReport.Version() + "\n", text);
                // That phrase appears only when the report has no logs, as the last part of this
                // test shows.
                Assert.DoesNotContain("none are included", text);
                Assert.Equal("[ERR] Unhandled exception\n", new StreamReader(report.GetEntry("logs/keen-1.log")!.Open()).ReadToEnd());
            }

            // Without a logs folder the report says so.
            ErrorReport.Build(zip, null);
            // With a null logs folder, the zip holds just report.txt.
            using var bare = ZipFile.OpenRead(zip);
            Assert.Contains("none are included", new StreamReader(Assert.Single(bare.Entries).Open()).ReadToEnd());
        }
        finally
        {
            // Deleting recursively removes the logs and the report zip together.
            Directory.Delete(folder, true);
        }
    }
}
