using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalraRix.Pdf.Core.Writing;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// What Keen remembers of the last session: the files that were open and which one had focus.
/// </summary>
internal static class LastSession
{
    /// <summary>Why a remembered file could not be reopened.</summary>
    public const string GoneReason = "it was open when Keen last closed, and is no longer where it was.";

    /// <summary>The session to reopen: the still-wanted files in their original order, who
    /// had focus, and what could not be reopened.</summary>
    public sealed record Plan(
        IReadOnlyList<string> Open,
        string? Front,
        IReadOnlyList<string> Missing);

    /// <summary>The remembered session, filtered to what still exists: the survivors in their
    /// original order, whoever had focus, and the rest for naming.</summary>
    public static Plan For(
        Remembered? remembered,
        IReadOnlyList<string> startedWith,
        Func<string, bool> exists)
    {
        // Survivors keep their remembered order, and command-line files follow them.
        var open = new List<string>();
        var missing = new List<string>();
        // Windows paths differ only by case on the same file, so they are compared without case
        // there; other systems compare exactly.
        var seen = new HashSet<string>(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);

        // With nothing remembered, only the command-line files are opened.
        foreach (var file in remembered?.Files ?? [])
        {
            // A repeated path counts once, at its first position; a missing one is named only
            // once.
            if (!seen.Add(file)) continue;
            // The check is passed in, so the plan can be built without touching the disk.
            if (exists(file)) open.Add(file);
            else missing.Add(file);
        }

        // Files opened on the command line are things the person just asked for: they stay
        // as they were given.
        foreach (var file in startedWith)
            if (seen.Add(file)) open.Add(file);

        // The front goes back to what its tab said, unless the command line put its own
        // front on screen.
        var front = startedWith.Count > 0
            ? startedWith[^1]
            : remembered?.Front is { } rf && open.Contains(rf) ? rf : open.LastOrDefault();

        // Front is null only when nothing is open. For example, with [a, b] remembered, b in front
        // and b gone, a comes to the front.
        return new Plan(open, front, missing);
    }

    /// <summary>Where the remembered session is kept, or null when there is no such place.</summary>
    private static string? FilePath => SettingsFolder.File("last-session.json");

    /// <summary>What was open, in tab order, and whichever had focus.</summary>
    public sealed record Remembered(IReadOnlyList<string> Files, string? Front);

    /// <summary>
    /// Any failure, such as unreadable or malformed JSON, yields null, so Keen starts as if nothing
    /// had been remembered.
    /// </summary>
    public static Remembered? Load()
    {
        try
        {
            var path = FilePath;
            // A file holding only JSON null also deserializes to null.
            return path is not null && File.Exists(path)
                ? System.Text.Json.JsonSerializer.Deserialize<Remembered>(File.ReadAllText(path))
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Keeps what is open, or forgets it when <paramref name="on"/> is off.</summary>
    public static void Remember(IReadOnlyList<string> files, string? front, bool on)
    {
        var path = FilePath;
        // With no settings place, nothing is kept and nothing is deleted.
        if (path is null) return;
        try
        {
            if (!on)
            {
                // No file left behind for a person who never asked Keen to remember.
                File.Delete(path);
                return;
            }

            // The settings folder may not exist yet on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Failures here are swallowed, so closing Keen is never stopped by the session file.
            SafeFile.Write(path, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                new Remembered(files, front)));
        }
        catch
        {
        }
    }
}
