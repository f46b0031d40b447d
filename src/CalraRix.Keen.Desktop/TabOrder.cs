using System;
using System.Collections.Generic;
using CalraRix.Pdf.Core.Writing;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Where the active tab lands when a tab closes, and what ctrl+tab and the number keys mean.
/// </summary>
public static class TabOrder
{
    /// <param name="count">Tabs open before the close.</param>
    /// <param name="current">The tab that was active.</param>
    /// <param name="closed">Where the closed tab stood.</param>
    public static int AfterClose(int count, int current, int closed)
    {
        var last = count - 1;
        // With one tab or none, nothing is left to activate.
        if (last <= 0) return -1;
        // it stood to the left, so the active one moved one place left
        if (closed < current) return current - 1;
        // to the right: the active one stays where it was
        if (closed > current) return current;
        // the active one closed: the neighbour that fell into its place, unless it was the last one
        return Math.Min(closed, last - 1);
    }

    public static int Step(int count, int current, bool forward)
    {
        if (count == 0) return -1;
        // The extra "+ count" keeps the result non-negative: going back from 0 of 5 gives 4, not
        // -1.
        return ((current + (forward ? 1 : -1)) % count + count) % count;
    }

    /// <param name="number">1..8 is that tab, 9 is the last one.</param>
    public static int ByNumber(int count, int number)
    {
        if (count == 0 || number < 1 || number > 9) return -1;
        if (number == 9) return count - 1;
        // A number past the open tabs selects nothing instead of the last tab.
        return number <= count ? number - 1 : -1;
    }

    /// <summary>The tab already open on that file, or -1.</summary>
    public static int IndexOfFile(IReadOnlyList<string?> openPaths, string path)
    {
        for (var i = 0; i < openPaths.Count; i++)
        {
            var open = openPaths[i];
            // Tabs without a file are skipped.
            if (open is not null && FileIdentity.Same(open, path)) return i;
        }
        return -1;
    }

    /// <summary>
    /// Where the strip's scroll offset lands after a wheel turn, kept inside the range it can
    /// scroll.
    /// </summary>
    public static double StripOffsetAfterWheel(double offset, double extent, double viewport, double delta)
    {
        const double notchSize = 60;
        var maxOffset = Math.Max(0, extent - viewport);
        // Each wheel notch moves 60 units; a positive delta scrolls toward 0.
        return Math.Clamp(offset - delta * notchSize, 0, maxOffset);
    }
}
