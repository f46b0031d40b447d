/*
 * Supplies open and closed hand cursors for a given display scaling, reusing each one once it has
 * been drawn. Open and Closed both go through Get, which turns the scaling into a pixel size,
 * looks up that size and hand in a shared cache, and on a miss draws the cursor from the matching
 * outline path and stores it.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Input;

namespace CalraRix.Pdf.Viewer;

/// <summary>
/// The open and closed hands behind grab and grabbing, drawn at a pixel size
/// that follows the display's scale and kept once drawn.
/// </summary>
public static partial class HandCursors
{
    // The open hand's outline.
    private const string OpenHandPath =
        "M31.46,8.57A3.11,3.11,0,0,0,27,5.75a3.19,3.19,0,0,0-4.66-2.64,3.29,3.29,0,0,0-6.42-.76,3.23,3.23,0,0,0-1.66-.46A3.27,3.27,0,0,0,11,5.18V17.84c-1.28-1.6-2.53-3.18-2.72-3.45A3.19,3.19,0,0,0,5.56,12.9a3.37,3.37,0,0,0-3.47,3.48C2.18,18.18,5.66,24.54,8,28c3.54,5.24,6.92,6,7.07,6l.18,0H25.59a.92.92,0,0,0,.55-.19,13.13,13.13,0,0,0,3.75-6.13c1-3.09,1.53-7.53,1.58-13.56ZM28.18,27.12a12.46,12.46,0,0,1-2.94,5.08H15.33c-.47-.14-3.07-1.1-5.87-5.25S3.94,17.27,3.89,16.29a1.5,1.5,0,0,1,.45-1.13,1.52,1.52,0,0,1,1.14-.46,1.43,1.43,0,0,1,1.32.71c.29.43,2.36,3,3.57,4.53L12.8,18.3V5.18a1.48,1.48,0,1,1,2.95,0V16.32h1.8v-13a1.51,1.51,0,0,1,3,0V16.45h1.8V6a1.43,1.43,0,1,1,2.85,0V17.44H27V8.54a1.33,1.33,0,0,1,2.65,0v5.55C29.62,20,29.14,24.21,28.18,27.12Z";

    // The closed hand's outline.
    private const string ClosedHandPath =
        "M28.09,9.74a4,4,0,0,0-1.16.19c-.19-1.24-1.55-2.18-3.27-2.18A4,4,0,0,0,22.13,8,3.37,3.37,0,0,0,19,6.3a3.45,3.45,0,0,0-2.87,1.32,3.65,3.65,0,0,0-1.89-.51A3.05,3.05,0,0,0,11,9.89v.91c-1.06.4-4.11,1.8-4.91,4.84s.34,8,2.69,11.78a25.21,25.21,0,0,0,5.9,6.41.9.9,0,0,0,.53.17H25.55a.92.92,0,0,0,.55-.19,13.13,13.13,0,0,0,3.75-6.13A25.8,25.8,0,0,0,31.41,18v-5.5A3.08,3.08,0,0,0,28.09,9.74ZM29.61,18a24,24,0,0,1-1.47,9.15A12.46,12.46,0,0,1,25.2,32.2H15.47a23.75,23.75,0,0,1-5.2-5.72c-2.37-3.86-3-8.23-2.48-10.39A5.7,5.7,0,0,1,11,12.76v7.65a.9.9,0,0,0,1.8,0V9.89c0-.47.59-1,1.46-1s1.49.52,1.49,1v5.72h1.8V8.81c0-.28.58-.71,1.46-.71s1.53.48,1.53.75v6.89h1.8V10l.17-.12a2.1,2.1,0,0,1,1.18-.32c.93,0,1.5.44,1.5.68l0,6.5H27V11.87a1.91,1.91,0,0,1,1.12-.33c.86,0,1.52.51,1.52.94Z";

    /// <summary>Logical size of both hands.</summary>
    private const double Box = 32.0;
    private const double Scale = 0.73;
    private const double OffsetX = 3.79;
    private const double OffsetY = 3.68;
    private const double Thicken = 0.5;

    private static readonly Point Hotspot = new(17.0, 20.0);

    /// <summary>
    /// Shared by every call and keyed by pixel size and whether the hand is closed. Nothing is ever
    /// removed, but sizes are clamped to 16 through 128, so it holds at most 113 sizes times two
    /// hands, 226 cursors.
    /// </summary>
    private static readonly Dictionary<(int, bool), Cursor> Built = new();

    public static Cursor Open(double scaling) => Get(scaling, closed: false);

    public static Cursor Closed(double scaling) => Get(scaling, closed: true);

    /// <summary>
    /// Scaling 1.5 gives round(48) = 48 pixels; 0.25 gives 8, raised to 16; 5.0 gives 160, cut to
    /// 128. Scalings that round to the same size share one cursor: 1.0 and 1.01 both give 32.
    /// </summary>
    private static Cursor Get(double scaling, bool closed)
    {
        // Pixel size for this scale, kept within 16 to 128.
        int quantum = Math.Clamp((int)Math.Round(Box * scaling), 16, 128);
        if (Built.TryGetValue((quantum, closed), out Cursor done))
        {
            return done;
        }

        // On a miss the closed flag picks the path, and the cursor is drawn at the clamped pixel
        // size, not at the raw scaling.
        Cursor cursor = Draw(quantum, closed ? ClosedHandPath : OpenHandPath);
        // Stored under the same key that was looked up, so any later scaling that rounds to this
        // size gets this cursor back.
        Built[(quantum, closed)] = cursor;
        return cursor;
    }
}
