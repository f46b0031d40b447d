using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// The tallest a dialog may be on the screen it will open on: the working area, less what the
/// window itself is going to spend on chrome.
///
/// <c>MaxHeight</c>, <c>MinHeight</c> and a set <c>Height</c> are all brought down to that room,
/// so a floor the dialog sets for itself cannot keep it taller than the screen. Only the height
/// is changed.
/// </summary>
internal static class DialogFit
{
    /// <summary>
    /// Logical pixels kept back from the working area for the window's own chrome.
    /// </summary>
    private const double Reserved = 56;

    /// <summary>
    /// What a dialog can fit on a monitor: its working-area height in logical pixels, less
    /// <see cref="Reserved"/>. A scaling that is not positive is treated as 1.
    /// </summary>
    public static double Room(int workingAreaPixels, double scaling)
    {
        // Working area is in device pixels; for example 2160 pixels at scaling 2 gives 1080
        // logical, and room 1024.
        double logical = workingAreaPixels / (scaling > 0 ? scaling : 1);
        return logical - Reserved;
    }

    /// <summary>
    /// Caps <paramref name="dialog"/> at the room on the screen <paramref name="owner"/> is on.
    /// An unknown screen, or a room that is not positive, leaves it uncapped.
    /// </summary>
    public static void ToScreen(Window dialog, Window owner)
    {
        // Either the screen list or the lookup may yield nothing, as on a window not yet shown.
        Screen? screen = owner.Screens?.ScreenFromWindow(owner);
        if (screen is null)
        {
            return;
        }

        double room = Room(screen.WorkingArea.Height, screen.Scaling);
        // A working area smaller than the reserve would give a negative cap, so nothing is changed
        // instead.
        if (room <= 0)
        {
            return;
        }

        // Min keeps a tighter cap the dialog already set.
        dialog.MaxHeight = Math.Min(dialog.MaxHeight, room);

        // A MinHeight above the room would keep the dialog taller than the screen.
        dialog.MinHeight = Math.Min(dialog.MinHeight, room);

        // A set Height above the room is brought down to it as well.
        if (!double.IsNaN(dialog.Height) && dialog.Height > room)
        {
            dialog.Height = room;
        }
    }
}
