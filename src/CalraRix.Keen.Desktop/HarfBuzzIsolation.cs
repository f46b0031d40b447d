using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Serilog;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Loads HarfBuzzSharp's native library into the process before SkiaSharp is allowed to appear in it, so the library that resolves its symbols is the private copy in the application directory and never any other HarfBuzz that happens to be visible to the loader.
/// </summary>
/// <remarks>
/// The copy is opened with RTLD_NOW and RTLD_DEEPBIND, so it binds to its own symbols before any HarfBuzz the system already loaded.
/// </remarks>
internal static class HarfBuzzIsolation
{
    private const int RtldNow = 2;
    private const int RtldDeepBind = 8;
    private const string LibraryFile = "libHarfBuzzSharp.so";

    [DllImport("libc.so.6", EntryPoint = "dlopen")]
    private static extern nint DlopenLibc(string file, int flags);

    [DllImport("libdl.so.2", EntryPoint = "dlopen")]
    private static extern nint DlopenLibdl(string file, int flags);

    /// <summary>Kept for the life of the process; non-zero once the copy is loaded.</summary>
    private static IntPtr _handle;

    /// <summary>
    /// Loads the isolated copy now, or reports why it could not. Asked before the first window is created, since it changes which HarfBuzz SkiaSharp binds to and must win the race against SkiaSharp's own import.
    /// </summary>
    public static string? Preload()
    {
        // Does nothing off Linux, and returns null on a second call once the copy is loaded.
        if (!OperatingSystem.IsLinux() || _handle != IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // The first candidate that exists wins, in the order Candidates yields them.
            var path = Candidates().FirstOrDefault(File.Exists);
            if (path is null)
            {
                return "libHarfBuzzSharp.so was not found next to the application";
            }

            // The handle is never closed, so the library stays mapped and keeps its symbols for
            // the whole process.
            _handle = Open(path, RtldNow | RtldDeepBind);
            return _handle != IntPtr.Zero ? null : "dlopen of " + path + " failed";
        }
        catch (Exception ex)
        {
            return "libHarfBuzzSharp.so could not be preloaded: " + ex.Message;
        }
    }

    /// <summary>True when the private copy was loaded.</summary>
    internal static bool IsLoaded => _handle != IntPtr.Zero;

    /// <summary>Where the copy can be found: the application directory, then the runtime-specific native folder.</summary>
    internal static IEnumerable<string> Candidates()
    {
        yield return Path.Combine(AppContext.BaseDirectory, LibraryFile);
        yield return Path.Combine(AppContext.BaseDirectory, "runtimes", "linux-x64", "native", LibraryFile);
    }

    private static nint Open(string path, int flags)
    {
        try
        {
            // The libc entry point is tried first; a missing library or symbol falls through to
            // libdl.
            return DlopenLibc(path, flags);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            // glibc before 2.34 keeps dlopen in libdl.
            return DlopenLibdl(path, flags);
        }
    }
}
