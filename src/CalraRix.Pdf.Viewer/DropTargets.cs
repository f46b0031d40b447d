using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;

namespace CalraRix.Pdf.Viewer;

/// <summary>
/// The gap a drop would open, worked out from the pointer's position, and the
/// caret that shows it. Cells that share a left edge form one column and are
/// stacked: their gaps lie across their top and bottom edges. Cells laid out side
/// by side have their gaps on their left and right edges.
/// </summary>
public static class DropTargets
{
    /// <summary>Thickness of the caret.</summary>
    private const double Thickness = 3.0;

    /// <summary>How far the caret stays in from the ends of its cell.</summary>
    private const double Inset = 3.0;

    /// <summary>
    /// A flow is stacked when its cells share a left edge - one column. Cells
    /// laid out side by side don't.
    /// </summary>
    public static bool IsStacked(IReadOnlyList<Rect> cells)
        => cells.Count < 2 || cells.All(cell => Math.Abs(cell.X - cells[0].X) < 1.0);

    /// <summary>
    /// <paramref name="cells"/> in arrangement order; <paramref name="pointer"/> in
    /// the same coordinate space. Each cell offers two candidate lines, its leading
    /// and its trailing edge, and the pointer belongs to whichever line is nearest.
    /// In a side-by-side flow vertical distance counts for more. Ties go to the
    /// earlier candidate; cells without height are skipped. With no candidate the
    /// result's gap is -1.
    /// </summary>
    public static DropTarget Choose(IReadOnlyList<Rect> cells, Point pointer)
    {
        // A flow of zero or one cell counts as stacked, so its gaps lie across top and bottom.
        bool stacked = IsStacked(cells);
        double best = double.MaxValue;
        int index = -1;
        Rect anchor = default;
        bool trailing = false;
        for (int position = 0; position < cells.Count; position++)
        {
            Rect cell = cells[position];
            // Cells without height offer no candidate. If every cell is skipped, the index stays
            // -1.
            if (cell.Height <= 0.0)
            {
                continue;
            }
            for (int second = 0; second < 2; second++)
            {
                bool end = second == 1;
                Point mid = stacked
                    ? new Point(cell.Center.X, end ? cell.Bottom : cell.Y)
                    : new Point(end ? cell.Right : cell.X, cell.Center.Y);
                double dx = mid.X - pointer.X, dy = mid.Y - pointer.Y;
                // Stacked flows compare only vertical distance. Side-by-side ones weight dy four
                // times, so a pointer favours its own row. For example, dx=10 with dy=0 scores
                // 100, while dx=0 with dy=10 scores 400.
                double distance = stacked ? dy * dy : dx * dx + 4.0 * dy * dy;
                // Strict less-than keeps the earlier candidate on a tie.
                if (distance < best)
                {
                    best = distance;
                    // The gap index counts edges: a cell's leading edge is gap `position` and its
                    // trailing edge is `position + 1`. So the trailing edge of cell 2 and the
                    // leading edge of cell 3 are both gap 3.
                    index = position + second;
                    anchor = cell;
                    trailing = end;
                }
            }
        }
        // A gap of -1 carries a default caret, and Exists is false.
        return index < 0 ? new DropTarget(-1, default) : new DropTarget(index, CaretFor(anchor, trailing, stacked));
    }

    /// <summary>
    /// A caret along the chosen edge of <paramref name="anchor"/>, inset from the
    /// cell's ends.
    /// </summary>
    private static Rect CaretFor(Rect anchor, bool trailing, bool stacked)
        => stacked
            ? new Rect(anchor.X + Inset, (trailing ? anchor.Bottom : anchor.Y) - Thickness / 2.0,
                Math.Max(Thickness + 1.0, anchor.Width - 2 * Inset), Thickness)
            : new Rect((trailing ? anchor.Right : anchor.X) - Thickness / 2.0, anchor.Y + Inset,
                Thickness, Math.Max(Thickness + 1.0, anchor.Height - 2 * Inset));

    /// <summary>
    /// The edge-scroll step for a pointer at height <paramref name="pointerY"/>
    /// in a strip <paramref name="height"/> deep with an active zone of
    /// <paramref name="band"/> at each end: negative near the top, positive near
    /// the bottom, zero in between.
    /// </summary>
    public static double AutoScrollStep(double pointerY, double height, double band)
    {
        // Distance into the zone, negative above the top band and positive below the bottom one.
        // With height 400 and band 40, y=10 gives -30, which becomes a step of -15. y=-100 clamps
        // to -40, which becomes -20.
        double near = pointerY < band ? pointerY - band : pointerY > height - band ? pointerY - (height - band) : 0.0;
        // Half the distance into the zone, clamped to the zone, so a pointer held
        // past the strip's edge still scrolls at the full rate.
        return Math.Clamp(near, -band, band) * 0.5;
    }
}
