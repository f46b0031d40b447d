/*
 * Loads and saves each file's reading view as a list of remembered places in a JSON file in the
 * settings folder. For looks up a path in the stored list, and Remember merges a view into it,
 * drops places whose files are gone, then writes it back. Both go through Read, which turns any
 * failure into an empty list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CalraRix.Pdf.Core.Writing;
using CalraRix.Pdf.Viewer;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// The per-file reading positions, kept in a JSON file in the settings folder.
/// </summary>
internal static class ReadingPositionsStore
{
    /// <summary>
    /// Enums are written as their names, not numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    private static string? FilePath => SettingsFolder.File("places.json");

    public static ReadingView? For(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return null;

        try
        {
            return ReadingPositions.For(Read(), path);
        }
        catch
        {
            // A failed lookup reads the same as a path with no remembered view.
            return null;
        }
    }

    public static void Remember(string? path, ReadingView view)
    {
        if (string.IsNullOrEmpty(path))
            return;

        try
        {
            // Dead paths are pruned, so the list never grows without bound.
            IReadOnlyList<RememberedPlace> places = ReadingPositions.PruneMissing(
                ReadingPositions.Remember(Read(), path, view), File.Exists);

            string? file = FilePath;
            if (file is null)
                return;

            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            SafeFile.Write(file, JsonSerializer.SerializeToUtf8Bytes(new Stored([.. places]), Json));
        }
        catch
        {
        }
    }

    private static IReadOnlyList<RememberedPlace> Read()
    {
        try
        {
            string? file = FilePath;
            // A file that parses to null, or has no Places, falls through to the empty list.
            if (file is not null && File.Exists(file) && JsonSerializer.Deserialize<Stored>(File.ReadAllText(file), Json)?.Places is { } places)
                return places;
        }
        catch
        {
        }

        return [];
    }

    private sealed record Stored(List<RememberedPlace> Places);
}
