using System.Diagnostics;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// A queue the spooler knows, and whether it is the system default.
/// </summary>
internal readonly record struct CupsPrinter(string Name, bool IsDefault);

/// <summary>
/// Keen's view of the CUPS printing system on Linux: which queues exist, and how to send a PDF to one.
///
/// Parsing what the spooler printed is kept apart from running <c>lpstat</c> and <c>lp</c>,
/// so the parsing can be tested on its own.
/// </summary>
internal static class Cups
{
    /// <summary>How long either question may take before it is killed.</summary>
    private static readonly TimeSpan AnswerWithin = TimeSpan.FromSeconds(5);

    /// <summary>The queues, or empty when the spooler answered none — see <see cref="Ask"/>.</summary>
    public static IReadOnlyList<CupsPrinter> Printers()
    {
        return Ask().Queues;
    }

    /// <summary>
    /// The queues, and whether listing them had to be killed for taking longer than
    /// <see cref="AnswerWithin"/>.
    /// </summary>
    /// <remarks>
    /// <c>Late</c> is only ever set when the queue list itself did not arrive in time. When the
    /// question for the default is the one that fails, the queues are still returned, just with
    /// no default flagged.
    /// </remarks>
    public static (IReadOnlyList<CupsPrinter> Queues, bool Late) Ask()
    {
        // An empty list here means either the spooler could not be asked or it has no queues; only
        // a late answer sets the flag.
        string? printers = Run(LpstatPrinters(), AnswerWithin, out bool late);
        if (printers is null)
        {
            return ([], late);
        }

        // Asked only once the queue list arrived, and its lateness is never reported; a failed or
        // late answer parses as no default.
        string? lpstatD = Run(LpstatDefault(), AnswerWithin, out bool defaultLate);
        string? def = ParseDefault(lpstatD ?? string.Empty);
        // Late is always false on this path, since the queue list itself came back in time.
        return (ParsePrinters(printers, def), false);
    }

    /// <summary>
    /// <c>lpstat -e</c>: one queue per line, with <paramref name="defaultName"/> flagged
    /// wherever it appears. Duplicates are dropped, and the default, if listed, comes first.
    /// </summary>
    internal static IReadOnlyList<CupsPrinter> ParsePrinters(string lpstatE, string? defaultName)
    {
        // Lines are trimmed before comparison, so a name padded with spaces still matches the
        // default and still counts as a duplicate.
        IEnumerable<CupsPrinter> all =
            from name in lpstatE.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct()
            select new CupsPrinter(name, name == defaultName);

        // OrderByDescending is a stable sort, so the default moves to the front and the other
        // queues keep the spooler's order.
        return all.OrderByDescending(p => p.IsDefault).ToList();
    }

    /// <summary>
    /// <c>lpstat -d</c> prints <c>system default destination: name</c>, or
    /// <c>no system default destination</c> when the spooler answers without one.
    /// </summary>
    internal static string? ParseDefault(string lpstatD)
    {
        const string Prefix = "system default destination:";
        // The prefix is sought anywhere in the output, so text before it is ignored; the localised
        // wording is kept out by LC_ALL=C.
        int at = lpstatD.IndexOf(Prefix, StringComparison.Ordinal);
        if (at < 0)
        {
            return null;
        }

        string name = lpstatD[(at + Prefix.Length)..].Trim();
        // Both "no system default destination" and a prefix with nothing after it give null.
        return name.Length is > 0 ? name : null;
    }

    internal static ProcessStartInfo LpstatPrinters() => Lpstat("-e");

    internal static ProcessStartInfo LpstatDefault() => Lpstat("-d");

    /// <summary>
    /// The submission as arguments, the PDF arriving on standard input. Explicit rather than a
    /// shell string because a document's title can carry anything; <c>-o fit-to-page</c> so the
    /// page is scaled to the paper.
    /// </summary>
    internal static ProcessStartInfo Lp(string printer, int copies, string? pages, string title)
    {
        ProcessStartInfo start = Quiet("lp");
        start.RedirectStandardInput = true;

        // Each value is its own argument, so a title holding spaces or quotes reaches lp
        // unchanged.
        string[] head = ["-d", printer, "-n", copies.ToString(), "-t", title, "-o", "fit-to-page"];
        foreach (string argument in head)
        {
            start.ArgumentList.Add(argument);
        }

        // A null range prints every page; the string is passed through as given.
        if (pages is not null)
        {
            start.ArgumentList.Add("-P");
            start.ArgumentList.Add(pages);
        }

        // The lone dash makes lp read the document from standard input rather than from a file.
        start.ArgumentList.Add("-"); // document on standard input
        return start;
    }

    /// <summary>
    /// Sends <paramref name="pdf"/> to <paramref name="printer"/>: <c>null</c> once the spooler
    /// has taken the job, otherwise the reason it did not.
    /// </summary>
    public static async Task<string?> Print(byte[] pdf, string printer, int copies, string? pages, string title)
    {
        try
        {
            using Process? process = Process.Start(Lp(printer, copies, pages, title));
            if (process is null)
            {
                return "The printing system did not start.";
            }

            // Both readers start before the PDF is written, so lp cannot stall on a full output
            // pipe while still reading input.
            Task<string> errors = process.StandardError.ReadToEndAsync();
            Task<string> output = process.StandardOutput.ReadToEndAsync();

            await process.StandardInput.BaseStream.WriteAsync(pdf);
            // Closing standard input is what tells lp the document has ended; without it the wait
            // below would not return.
            process.StandardInput.Close();
            // No time budget applies here, unlike the lpstat questions, so a stuck lp keeps this
            // task waiting.
            await process.WaitForExitAsync();
            await output;

            if (process.ExitCode == 0)
            {
                return null;
            }

            // Standard error is read only on failure, but it was drained all along.
            string message = (await errors).Trim();
            return message.Length > 0 ? message : $"The printing system refused the job (lp exited with {process.ExitCode}).";
        }
        catch (Exception x)
        {
            // Any exception, including a missing lp program, becomes a message rather than
            // escaping to the caller.
            return "The printing system could not be reached: " + x.Message;
        }
    }

    private static ProcessStartInfo Lpstat(string option)
    {
        ProcessStartInfo start = Quiet("lpstat");
        start.ArgumentList.Add(option);
        return start;
    }

    private static ProcessStartInfo Quiet(string program) => new(program)
    {
        UseShellExecute = false,

        // Both captured: output is parsed, errors are reported or discarded.
        RedirectStandardOutput = true,
        RedirectStandardError = true,

        // English spool vocabulary, which is what the parsing expects.
        Environment = { ["LC_ALL"] = "C" },
    };

    /// <summary>
    /// The process's standard output; or <c>null</c> when the process could not be run, exited
    /// non-zero, or was killed for outliving <paramref name="within"/>.
    /// </summary>
    /// <remarks>
    /// Standard error is drained concurrently with standard output, so neither pipe can fill up
    /// and block the process. <paramref name="late"/> is set only when the process was killed
    /// for taking too long.
    /// </remarks>
    internal static string? Run(ProcessStartInfo start, TimeSpan within, out bool late)
    {
        // Cleared first so every return path, including the catch, leaves a defined value.
        late = false;

        try
        {
            using Process? process = Process.Start(start);
            if (process is null)
            {
                return null;
            }

            // Concurrent by design: a read that blocks here would otherwise block the budget.
            Task<string> errors = process.StandardError.ReadToEndAsync();
            Task<string> output = process.StandardOutput.ReadToEndAsync();

            if (!process.WaitForExit(within))
            {
                late = true;
                // The whole tree is killed so no child of the program outlives the budget.
                process.Kill(entireProcessTree: true);
                return null; // the budget, reached
            }

            // Waiting on the drained error stream ensures the reader has finished before the
            // process is disposed.
            _ = errors.Result; // drained, and discarded

            return process.ExitCode is 0 ? output.Result : null;
        }
        catch
        {
            // A program that is not installed lands here, and is treated like one that failed.
            return null;
        }
    }
}
