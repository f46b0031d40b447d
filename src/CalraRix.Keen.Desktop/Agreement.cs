using System.Text.Json;
using CalraRix.Pdf.Core.Writing;
using Serilog;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Whether this copy's licence has been accepted, and which wording. Acceptance is
/// remembered against the version of the wording, so a changed agreement asks once more
/// instead of standing on a past consent.
/// </summary>
internal static class Agreement
{
    /// <summary>The wording this build presents. Bumping it asks again on the next launch.</summary>
    public const string Version = "1.0";

    /// <summary>Where the full licence sits in an installation, relative to the application's folder.</summary>
    public const string RelativePath = "Legal/EULA.txt";

    /// <summary>Whether this run has already been accepted, so a folder that could not be
    /// written to is asked once per run rather than on every open.</summary>
    static bool _acceptedThisRun;

    /// <summary>A file to keep the acceptance in instead of the settings folder, for tests.</summary>
    internal static string? FileForTests { get; set; }

    static string? FilePath => FileForTests ?? SettingsFolder.File("agreement.json");

    /// <summary>Whether the current wording has been accepted before.</summary>
    public static bool IsAccepted()
    {
        // A run that accepted without a settings folder is answered from memory here, before the
        // file is looked at.
        if (_acceptedThisRun)
            return true;

        var path = FilePath;
        if (path is null || !File.Exists(path))
            return false;

        try
        {
            // A missing or null Version, or any other wording, counts as not accepted, so changing
            // the version asks again.
            return JsonSerializer.Deserialize<Accepted>(File.ReadAllText(path))?.Version == Version;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Other exception types still propagate to the caller.
            return false; // Not decipherable, so not a consent worth standing on.
        }
    }

    /// <summary>Remembers the current wording as accepted.</summary>
    public static void MarkAccepted()
    {
        var path = FilePath;
        if (path is null)
        {
            _acceptedThisRun = true;
            Log.Warning("Agreement {Version} accepted for this run only: no settings folder", Version);
            return;
        }

        // The folder is created first so the first acceptance on a new machine can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        SafeFile.Write(path, JsonSerializer.SerializeToUtf8Bytes(new Accepted(Version, DateTimeOffset.Now)));
        // Set only after the write returns, so a failed write leaves this run still asking.
        _acceptedThisRun = true;
    }

    /// <summary>Forgets any acceptance, for tests that share the static state between themselves.</summary>
    internal static void ForgetForTests() => _acceptedThisRun = false;

    /// <summary>The full licence text, read from <see cref="RelativePath"/> in the folder the
    /// application runs from. Null when the installation carries no such file or it is blank.</summary>
    public static string? Text(string? folder = null)
    {
        try
        {
            // With no folder given, the application's base directory is used, so tests can point
            // at their own folder.
            var path = Path.Combine(folder ?? AppContext.BaseDirectory, RelativePath);
            if (!File.Exists(path))
                return null;

            var text = File.ReadAllText(path);
            // A whitespace-only file is reported the same as a missing one.
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Could not read {File}", RelativePath);
            return null;
        }
    }

    /// <summary>
    /// The timestamp is stored with its offset, using local time from DateTimeOffset.Now.
    /// </summary>
    sealed record Accepted(string Version, DateTimeOffset When);
}
