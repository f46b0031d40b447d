using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using CalraRix.Keen.Desktop;

[assembly: AvaloniaTestApplication(typeof(Keen.Tests.TestApp))]
// Each test sets up its own headless app; set up side by side they race for the platform's shared parts.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Keen.Tests;

/// <summary>
/// Keen's own App on the headless platform, with a desktop lifetime as the program has, its
/// settings in a fresh folder and the agreement already accepted there.
/// </summary>
public static class TestApp
{
    /// <summary>Before any test reads a setting (Program.Main): the user's folders are a fresh one.</summary>
    internal static void InFreshHome()
    {
        var home = Directory.CreateTempSubdirectory("keen-tests-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", home);
        SettingsFolder.RootForTests = home;
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        var agreement = SettingsFolder.File("agreement.json")!;
        Directory.CreateDirectory(Path.GetDirectoryName(agreement)!);
        File.WriteAllText(agreement, JsonSerializer.Serialize(new { Version = Agreement.Version, When = DateTimeOffset.Now }));

        var builder = AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
        // The headless session sets the app up itself; AppBuilder takes a lifetime only through
        // SetupWithLifetime, which would set it up first, so the lifetime is handed over here.
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(builder, new ClassicDesktopStyleApplicationLifetime());
        return builder;
    }
}

public class StartTests
{
    [AvaloniaFact]
    public void Accepted_agreement_starts_straight_to_the_main_window()
    {
        var desktop = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        var window = Assert.IsType<MainWindow>(desktop.MainWindow);
        window.Show();

        foreach (var name in new[] { "ToolbarBar", "AppMenuButton", "OpenSplitButton", "SaveSplitButton", "SearchPill",
                                     "SearchBox", "TabStripBar", "RailToggle", "TabsList", "ViewHost" })
            Assert.NotNull(window.FindControl<Control>(name));
        // The empty view stands in the host, and the palette draws the window.
        Assert.IsType<PdfView>(Assert.Single(window.FindControl<Panel>("ViewHost")!.Children));
        Assert.NotNull(window.Background);
        window.Close();
    }
}
