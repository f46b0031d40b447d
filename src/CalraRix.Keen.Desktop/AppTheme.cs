namespace CalraRix.Keen.Desktop;

/// <summary>
/// What the app looks like: light, dark, or whatever the system asks for.
/// </summary>
public enum AppTheme
{
    /// <summary>
    /// Follow Windows. The default, and the right one most of the time.
    /// </summary>
    System,

    /// <summary>
    /// Always light, whatever Windows says.
    /// </summary>
    Light,

    /// <summary>
    /// Always dark.
    /// </summary>
    Dark,
}
