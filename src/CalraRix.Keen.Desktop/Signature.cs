using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalraRix.Keen.Desktop;

/// <summary>A saved signature, and why it cannot be used, if it cannot.</summary>
public sealed record Signature(string Name, string Path, string? Problem = null)
{
    /// <summary>True when nothing is wrong with the signature.</summary>
    public bool IsUsable => Problem is null;
}

/// <summary>
/// Names never carry a path or an extension of their own; the stem is cleaned, then ".png" is
/// added, and a clash is settled by numbering.
/// </summary>
public static class Signatures
{
    private const string Extension = ".png";

    private static readonly StringComparer FileComparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>A file name a new signature can be saved under, numbered when the plain one
    /// is already taken.</summary>
    public static string FileNameFor(string sourceName, IEnumerable<string> taken)
    {
        ArgumentNullException.ThrowIfNull(taken);
        var source = sourceName ?? string.Empty;
        // Both separators are cut by hand, so a Windows path still yields only its last part on
        // Linux, where backslash is not a separator.
        var stem = Path.GetFileNameWithoutExtension(source.Substring(source.LastIndexOfAny(new[] { '/', '\\' }) + 1));
        var safe = Sanitized(stem);
        if (safe.Length == 0) safe = "signature";

        // Taken names compare ignoring case, so "Sig.PNG" already blocks "sig.png".
        var names = new HashSet<string>(taken, FileComparer);
        if (!names.Contains(safe + Extension)) return safe + Extension;

        // Counting starts at 2: "sig.png" taken gives "sig-2.png", and with that taken too,
        // "sig-3.png".
        for (var number = 2; ; number++)
        {
            var candidate = $"{safe}-{number}{Extension}";
            if (!names.Contains(candidate)) return candidate;
        }
    }

    private static string Sanitized(string name)
    {
        var safe = new string(name.Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_').ToArray());
        // Trailing dots are dropped after trimming, though the filter above has already removed
        // every dot.
        return safe.Trim().TrimEnd('.');
    }
}
