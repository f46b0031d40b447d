using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Where and how big a window is opened. Kept out of <see cref="WindowGeometryStore"/> so the pure
/// pieces — fitting a size, keeping a position visible — can be tested without a screen; the screen
/// queries stay here.
/// </summary>
public static class WindowPlacement
{
    /// <summary>
    /// A little room for the title bar and the window's own border, which are not part of the
    /// window's requested size.
    /// </summary>
    private const double FrameAllowance = 48;

    /// <summary>
    /// Restores the position and size the window had the last time, after placing it somewhere
    /// that is visible. Without a saved placement, the default size is fitted to the primary screen.
    /// </summary>
    public static void Restore(Window window)
    {
        WindowGeometryStore.Geometry? saved = WindowGeometryStore.Load();
        if (saved is null)
        {
            // The default size may be larger than a small screen.
            FitToScreen(window, window.Screens?.Primary ?? window.Screens?.All.FirstOrDefault());
            return;
        }

        try
        {
            // Sizes below 400 by 300 are ignored, so a damaged file cannot reopen the window too
            // small to use; the default size stays.
            if (saved.Width >= 400 && saved.Height >= 300)
            {
                window.Width = saved.Width;
                window.Height = saved.Height;
            }

            PixelPoint position = new(saved.X, saved.Y);

            // A window saved on a larger display can be bigger than this one, and must not open off
            // its edge on this one.
            Screen? on = window.Screens?.ScreenFromPoint(position)
                ?? window.Screens?.Primary
                ?? window.Screens?.All.FirstOrDefault();
            FitToScreen(window, on);

            IReadOnlyList<PixelRect> visibleAreas = WorkingAreasPrimaryFirst(window);
            if (visibleAreas.Count > 0)
            {
                // Saved positions are in pixels but sizes in units, so the size is scaled by the
                // target screen; at 1.5, 1000 by 700 becomes 1500 by 1050 pixels.
                double scaling = window.Screens?.ScreenFromPoint(position)?.Scaling
                    ?? window.Screens?.Primary?.Scaling
                    ?? 1;
                PixelSize size = new((int)(window.Width * scaling), (int)(window.Height * scaling));

                // Manual, so the position set here is the one the window opens at.
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Position = ClampToVisible(position, size, visibleAreas);
            }

            // Maximised last, so the normal size and position set above are what un-maximising
            // returns to.
            if (string.Equals(saved.State, "Maximized", StringComparison.Ordinal))
                window.WindowState = WindowState.Maximized;
        }
        catch
        {
            // Unplugged display, changed primary, a sandbox not exposing screens: a fixed default
            // position is always better than a window that failed to open.
        }
    }

    /// <summary>
    /// The largest size a window of the given size may open at on a screen with this much room, keeping
    /// it on screen — and the title bar and frame edges in reach — however the screen compares with the
    /// window's request. The margin is what accounts for the frame itself, which is not measured.
    /// </summary>
    public static Size FittedSize(double width, double height, double roomWidth, double roomHeight)
    {
        // Never below 1, so a screen smaller than the allowance still gives a positive size; 1200
        // wide in 1024 of room gives 976.
        return new Size(
            Math.Min(width, Math.Max(roomWidth - FrameAllowance, 1)),
            Math.Min(height, Math.Max(roomHeight - FrameAllowance, 1)));
    }

    /// <summary>Fits the window into the screen it is requested for, and lowers its minimum size to match.</summary>
    private static void FitToScreen(Window window, Screen? screen)
    {
        // NaN means the size is left to content, and a zero scaling would divide by zero; both are
        // left alone.
        if (screen is null || screen.Scaling <= 0
            || double.IsNaN(window.Width) || double.IsNaN(window.Height)) return;

        Size fitted = FittedSize(
            window.Width,
            window.Height,
            screen.WorkingArea.Width / screen.Scaling,
            screen.WorkingArea.Height / screen.Scaling);

        // Lower the minimum before lowering the size, or the size would be pushed straight back up to it.
        window.MinWidth = Math.Min(window.MinWidth, fitted.Width);
        window.MinHeight = Math.Min(window.MinHeight, fitted.Height);
        window.Width = fitted.Width;
        window.Height = fitted.Height;
    }

    /// <summary>
    /// Re-checks the window's place once it actually exists, using its frame size, title bar included,
    /// when that is known.
    /// </summary>
    public static void ReclampOnceShown(Window window)
    {
        // A maximised or minimised window is placed by the system, so moving it would fight that.
        if (window.WindowState != WindowState.Normal) return;

        try
        {
            FitToScreen(window, window.Screens?.ScreenFromWindow(window));

            IReadOnlyList<PixelRect> visibleAreas = WorkingAreasPrimaryFirst(window);
            if (visibleAreas.Count == 0) return;

            double scaling = window.RenderScaling > 0 ? window.RenderScaling : 1;
            // The frame includes the title bar; when unknown, the client size is used as the
            // nearest estimate.
            Size frame = window.FrameSize ?? new Size(window.Width, window.Height);
            // Rounded up, so a fractional pixel of frame is not left past the screen edge.
            PixelSize framePixels = new(
                (int)Math.Ceiling(frame.Width * scaling),
                (int)Math.Ceiling(frame.Height * scaling));

            window.Position = ClampToVisible(window.Position, framePixels, visibleAreas);
        }
        catch
        {
            // The window is already open at a usable place; this check must never fail it.
        }
    }

    /// <summary>
    /// Stores where the main window is, and the size it would reopen at. The size is the remembered one
    /// rather than the window's current size while it is maximised, because a maximised window reports
    /// the size of the screen it happens to be on.
    /// </summary>
    public static void Remember(Window window)
    {
        if (window.WindowState == WindowState.Normal)
        {
            WindowGeometryStore.Save(new WindowGeometryStore.Geometry(
                "Normal", window.Position.X, window.Position.Y, window.Width, window.Height));
        }
        else
        {
            // Minimised is stored as Normal, so the next start never opens minimised.
            string state = window.WindowState == WindowState.Maximized ? "Maximized" : "Normal";
            // The last normal geometry is kept and only its state changes; with none saved,
            // nothing is written.
            WindowGeometryStore.Geometry? remembered = WindowGeometryStore.Load();
            if (remembered is not null)
                WindowGeometryStore.Save(remembered with { State = state });
        }
    }

    /// <summary>
    /// Keeps a window of the given size inside the working area it overlaps most, or the first working
    /// area when it overlaps none.
    /// </summary>
    public static PixelPoint ClampToVisible(PixelPoint pos, PixelSize size, IReadOnlyList<PixelRect> workingAreas)
    {
        PixelRect nearest = workingAreas[0];
        // Starting below zero lets an area with no overlap still win, so the first area is used
        // when none overlaps.
        int best = -1;

        foreach (PixelRect area in workingAreas)
        {
            int overlapWidth = Math.Min(pos.X + size.Width, area.X + area.Width) - Math.Max(pos.X, area.X);
            int overlapHeight = Math.Min(pos.Y + size.Height, area.Y + area.Height) - Math.Max(pos.Y, area.Y);
            int overlap = overlapWidth > 0 && overlapHeight > 0 ? overlapWidth * overlapHeight : 0;
            if (overlap > best)
            {
                best = overlap;
                nearest = area;
            }
        }

        // The upper bound is applied first and the area's origin wins, so a window larger than the
        // area keeps its top-left edge visible; in 1920 wide a 2000 wide window goes to x =
        // area.X.
        int x = Math.Max(nearest.X, Math.Min(pos.X, nearest.X + nearest.Width - size.Width));
        int y = Math.Max(nearest.Y, Math.Min(pos.Y, nearest.Y + nearest.Height - size.Height));
        return new PixelPoint(x, y);
    }

    private static IReadOnlyList<PixelRect> WorkingAreasPrimaryFirst(Window window)
    {
        IReadOnlyList<Screen>? all = window.Screens?.All;
        if (all is null || all.Count == 0) return Array.Empty<PixelRect>();

        PixelRect? primary = window.Screens?.Primary?.WorkingArea;
        List<PixelRect> areas = new(all.Count);

        // Primary first: when overlaps are equal, the nearest-screen maths keeps the window on the
        // primary screen.
        if (primary is { } p) areas.Add(p);
        foreach (Screen screen in all)
        {
            // The primary's area is skipped once already added; another screen with an identical
            // area is skipped too.
            if (primary is { } p1 && screen.WorkingArea != p1) areas.Add(screen.WorkingArea);
            else if (primary is null) areas.Add(screen.WorkingArea);
        }

        return areas;
    }
}
