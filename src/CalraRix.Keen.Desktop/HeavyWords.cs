using CalraRix.Pdf.Core.Editing;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// The words for a file whose editing would cost a lot of memory.
/// </summary>
/// <remarks>
/// The file is already open and nothing in it has changed, so the message has to say what Keen did rather than what the person did.
/// </remarks>
internal static class HeavyWords
{
    /// <summary>The note shown while the cost is being worked out.</summary>
    public static string Measuring(long fileSize) =>
        "This file is unusual: it is " + EditCost.Words(fileSize) +
        " on disk, but it unpacks to far more than that. Keen opened it for reading only, to keep your computer's memory free. Working out how much editing it would take...";

    /// <summary>What editing the file takes, as a share of this computer's memory.</summary>
    public static string Editing(long memory, long computer) =>
        "Editing this file takes about " + EditCost.Words(memory) + " of memory, " +
        Share(memory, computer) + " of this computer's. Closing its tab frees it.";

    /// <summary>The explanation for a file opened for reading only, from its estimated cost.</summary>
    public static string Before(EditCost cost)
    {
        var size = EditCost.Words(cost.FileSize);
        if (cost.PastCeiling)
        {
            return "This file is unusual: it is " + size + " on disk, but editing it would take more than " +
                EditCost.Words(cost.Ceiling) + " of memory, which, with what Keen already uses, is over half of " +
                "this computer's. Keen can show it, but will not edit it, so the rest of your computer keeps working.";
        }

        // A cost of zero or less is read as not yet known, so no amount or share is given.
        if (cost.Memory <= 0)
        {
            return "This file is unusual: it is " + size + " on disk, but it unpacks to far more than that. Keen opened it for reading only. Editing it may take a lot of memory.";
        }

        return "This file is unusual: it is " + size + " on disk, but editing it would take about " +
            EditCost.Words(cost.Memory) + " of memory, " + Share(cost.Memory, cost.ComputerMemory) +
            " of this computer's. Keen opened it for reading only. You can still edit it.";
    }

    /// <summary>The note once the check has failed, which says what was done rather than offering the choice again.</summary>
    public static string PastHalf(long ceiling) =>
        "Editing this file would take more than " + EditCost.Words(ceiling) +
        " of memory, which, with what Keen already uses, is over half of this computer's, so Keen left it for reading only. Nothing in the file was changed.";

    internal static string Share(long part, long whole)
    {
        if (whole <= 0)
        {
            return "an unknown share";
        }

        // Worked in double so large byte counts do not overflow; 3 GB of 16 GB gives 18.75, shown
        // as "19%".
        var percent = 100.0 * part / whole;
        // Anything under 1% is worded as "less than 1%" rather than rounding down to "0%".
        return percent < 1 ? "less than 1%" : FormattableString.Invariant($"{Math.Round(percent):0}%");
    }
}
