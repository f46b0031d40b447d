using Avalonia.Styling;

namespace CalraRix.Keen.Desktop;

public static class AppThemes
{
    /// <summary>
    /// Anything unrecognised, including null, means following the system theme.
    /// </summary>
    public static AppTheme Parse(string? stored) => stored switch
    {
        "Light" => AppTheme.Light,
        "Dark" => AppTheme.Dark,
        _ => AppTheme.System,
    };

    /// <summary>The preference's own word for a theme, sure to read back through
    /// <see cref="Parse"/>.</summary>
    public static string Format(AppTheme theme) => theme.ToString();

    /// <summary>
    /// System, and any other value, maps to Default, which follows the operating system's light or
    /// dark setting.
    /// </summary>
    public static ThemeVariant ToVariant(AppTheme theme) => theme switch
    {
        AppTheme.Light => ThemeVariant.Light,
        AppTheme.Dark => ThemeVariant.Dark,
        _ => ThemeVariant.Default,
    };
}
