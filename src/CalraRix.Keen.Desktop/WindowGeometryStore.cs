using System.IO;
using System.Text.Json;
using CalraRix.Pdf.Core.Writing;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Remembers where the main window was and how big it was, between runs, in a file in the
/// application settings folder.
/// </summary>
internal static class WindowGeometryStore
{
    /// <summary>
    /// State holds "Normal" or "Maximized"; Width and Height are in device-independent units, X and
    /// Y in pixels.
    /// </summary>
    public sealed record Geometry(string State, int X, int Y, double Width, double Height);

    /// <summary>
    /// Null when there is no settings folder; loading and saving then do nothing.
    /// </summary>
    private static string? FilePath => SettingsFolder.File("window.json");

    public static Geometry? Load()
    {
        try
        {
            string? path = FilePath;
            // A file holding the JSON literal null also yields null, the same as no file.
            return path is { } && File.Exists(path)
                ? JsonSerializer.Deserialize<Geometry>(File.ReadAllText(path))
                : null;
        }
        catch
        {
            // Geometry is a nicety; a corrupt file just means the default placement applies.
            return null;
        }
    }

    public static void Save(Geometry geometry)
    {
        try
        {
            string? path = FilePath;
            if (path is null) return;
            // The settings folder may not exist yet on first run.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // Never a half-written file: the next start relies on reading this back.
            SafeFile.Write(path, JsonSerializer.SerializeToUtf8Bytes(geometry));
        }
        catch
        {
            // Losing the remembered position is not worth an error.
        }
    }
}
