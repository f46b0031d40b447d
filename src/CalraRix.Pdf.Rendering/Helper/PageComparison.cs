using System.Threading;

namespace CalraRix.Pdf.Rendering.Helper;

/// <summary>
/// The first page of a document where the saved bytes no longer draw like this one does.
///
/// <para>Compared at 100% deliberately: a difference at 100% is a difference on screen, where at
/// any other scale it would be partly an artifact of how much of the page happened to be shown.</para>
/// </summary>
public sealed record PageDifference(int Page, string Reason);

/// <summary>
/// What one page of a saved file is shown to be, to skip the pointless parts of re-checking it:
/// which page of the file it came from and how much each thing done to it since moved it, and
/// whether something was written over it instead of left as it is.
///
/// <para>None of that is true of the bytes on disk - they are re-read. It is what was true of the
/// page in the editor, and it is good enough for that. <see cref="HeldToTheCopy"/> and
/// <see cref="AnnotationsChanged"/> say which part of the check the page can be spared.</para>
/// </summary>
public readonly record struct FromOriginal(
    int Page, int QuarterTurns, bool AnnotationsChanged = false, IReadOnlyList<int>? StampedOver = null)
{
    /// <summary>
    /// A turned or stamped-over page cannot be held against the saved bytes directly. It needs
    /// turnedBack, and without that it falls back to the ordinary shown-against-saved check.
    /// </summary>
    public bool HeldToTheCopy => QuarterTurns != 0 || StampedOver is not null;
}

/// <summary>
/// Checks a saved copy of a document by drawing each of its pages through the helper and
/// comparing them with the copy the reader was shown.
/// </summary>
public static class SavedCopyCheck
{
    // Compared at 100% (see PageDifference).
    public const double Scale = 1;

    /// <param name="shown">The copy as the page tiles are drawn - with every annotation.
    /// Supplied by the caller because that is the copy the reader is handed.</param>
    /// <param name="saved">The copy being checked - read back from disk, so whatever that does to the
    /// file is included.</param>
    /// <param name="finishNow">Settled when the check should stop where it is and say nothing,
    /// rather than throw as <paramref name="cancel"/> does.</param>
    /// <param name="original">The file <paramref name="shown"/> was made from: a page mapped from it
    /// is compared against where it was made from. <c>null</c> (or <paramref name="fromOriginal"/>
    /// <c>null</c>) draws every page of <paramref name="shown"/> and holds it against
    /// <paramref name="saved"/>.</param>
    /// <param name="originalPassword">How to open <paramref name="original"/>, which may answer to
    /// a different password than <paramref name="password"/>.</param>
    /// <param name="turnedBack">The copy a turned or stamped-over page of
    /// <paramref name="fromOriginal"/> is held against instead of <paramref name="saved"/>;
    /// <c>null</c> is no such file.</param>
    public static async Task<PageDifference?> FirstDifferenceAsync(
        PdfHelper helper,
        byte[] shown,
        byte[] saved,
        string? password,
        IProgress<(int Done, int Pages)>? progress,
        CancellationToken cancel,
        CancellationToken finishNow = default,
        byte[]? original = null,
        string? originalPassword = null,
        IReadOnlyList<FromOriginal?>? fromOriginal = null,
        byte[]? turnedBack = null)
    {
        // Both sessions are disposed by using when the method leaves. The lazily opened source and
        // back sessions are disposed in the finally block instead.
        using var before = new RemoteSession(helper, shown, Scale, password);
        using var after = new RemoteSession(helper, saved, Scale, password);

        // The original and the turned copy are opened once, when first needed, and kept for every
        // page that follows.
        RemoteSession? source = null;
        RemoteSession? back = null;

        try
        {
            (int Pages, bool AllowsCopying) info;
            int savedPages;

            try
            {
                // The shown copy is asked first. If that ask fails, the same "saved copy could not
                // be opened" difference is returned.
                info = await before.InfoAsync().ConfigureAwait(false);
                (savedPages, _) = await after.InfoAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HelperGaveUpException or InvalidOperationException)
            {
                // The saved copy can be what cannot be opened while the shown copy is fine. That is
                // reported as a difference about the document as a whole rather than left to unwind.
                return new PageDifference(-1, "the saved copy could not be opened to check it");
            }

            // A page-count mismatch is reported as page -1, meaning the document as a whole. No
            // page is drawn in that case.
            if (info.Pages != savedPages)
            {
                return new PageDifference(-1,
                    $"the saved copy has {savedPages} pages, not {info.Pages}");
            }

            var pages = info.Pages;
            for (var page = 0; page < pages; page++)
            {
                // Cancel is checked before finishNow, so if both are set the method throws rather
                // than returning null.
                cancel.ThrowIfCancellationRequested();

                if (finishNow.IsCancellationRequested)
                {
                    return null;
                }

                // A mapping is used only when original and fromOriginal are both given and this
                // page is within the list. Pages past the end of the list, or null entries, take
                // the plain comparison below.
                var mapping = original is not null && fromOriginal is not null && page < fromOriginal.Count
                    ? fromOriginal[page]
                    : null;

                // The null-forgiving operators below rest on this test: original was checked on
                // the way to mapping, and turnedBack is checked here whenever HeldToTheCopy is
                // true.
                if (mapping is { } mapped && (!mapped.HeldToTheCopy || turnedBack is not null))
                {
                    // The original is opened with its own password. The turned copy is opened with
                    // the saved copy's password.
                    source ??= new RemoteSession(helper, original!, Scale, originalPassword);

                    byte[] held;
                    RemoteSession heldSession;
                    if (mapped.HeldToTheCopy)
                    {
                        held = turnedBack!;
                        heldSession = back ??= new RemoteSession(helper, turnedBack!, Scale, password);
                    }
                    else
                    {
                        held = saved;
                        heldSession = after;
                    }

                    // When the annotation set changed, the page is compared without annotations:
                    // the original still carries the old ones.
                    var annotations = !mapped.AnnotationsChanged;

                    // The page the edits were made from, against what it was held to.
                    var sourceDraw = await Draw(source, mapped.Page, annotations).ConfigureAwait(false);
                    // The original is drawn at mapped.Page and the held copy at this page, so a
                    // page that moved in the file is still compared with where it came from.
                    var heldDraw = await Draw(heldSession, page, annotations).ConfigureAwait(false);
                    // Same treats two failed draws as equal, so a page that could be drawn in
                    // neither copy is not reported.
                    if (!Same(sourceDraw, heldDraw))
                    {
                        // A difference counts only if it holds when both are drawn again, each in a
                        // session of its own.
                        if (!await SameOnTheirOwn(
                            helper, original!, originalPassword, mapped.Page,
                            held, password, page, annotations).ConfigureAwait(false))
                        {
                            // Only a difference that persists in fresh sessions is returned. A
                            // mismatch seen only in the shared, long-lived sessions is passed
                            // over.
                            return new PageDifference(page,
                                $"page {page + 1} draws differently in the saved copy than in the file it came from");
                        }
                    }

                    // With the annotations changed, the page is also held against what the reader
                    // was shown, annotations and all.
                    if (mapped.AnnotationsChanged)
                    {
                        // Both sides are drawn with annotations here, whatever the comparison
                        // above used.
                        var heldTo = await Draw(before, page, annotations: true).ConfigureAwait(false);
                        var writtenTo = await Draw(after, page, annotations: true).ConfigureAwait(false);

                        if (!Same(heldTo, writtenTo))
                        {
                            if (!await SameOnTheirOwn(
                                helper, shown, password, page, saved, password, page).ConfigureAwait(false))
                            {
                                return new PageDifference(page,
                                    $"page {page + 1} draws differently in the saved copy");
                            }
                        }
                    }

                    // Progress is reported one-based and only after a page passes. The final
                    // report is (pages, pages).
                    progress?.Report((page + 1, pages));
                    continue;
                }

                // A page with nothing said about it is held to `shown` itself.
                var heldToShown = await Draw(before, page).ConfigureAwait(false);
                var savedDraw = await Draw(after, page).ConfigureAwait(false);

                if (!Same(heldToShown, savedDraw))
                {
                    // Same second look as above.
                    if (!await SameOnTheirOwn(
                        helper, shown, password, page, saved, password, page).ConfigureAwait(false))
                    {
                        // This is the same wording as the annotations-changed case. Only a mapped
                        // page that differs from its source gets the "file it came from" wording.
                        return new PageDifference(page, $"page {page + 1} draws differently in the saved copy");
                    }
                }

                progress?.Report((page + 1, pages));
            }

            // Null means every page matched, or that finishNow stopped the check early. Callers
            // cannot tell the two apart from the result.
            return null;
        }
        finally
        {
            source?.Dispose();
            back?.Dispose();
        }
    }

    /// <summary>
    /// Whether two pages draw the same when each document is opened in a fresh session of its own.
    /// </summary>
    private static async Task<bool> SameOnTheirOwn(
        PdfHelper helper, byte[] baseline, string? baselinePassword, int baselinePage,
        byte[] saved, string? password, int page, bool annotations = true)
    {
        // Both sessions here are new and are closed on return. Each one still gets a document
        // through helper.DocumentFor.
        using var before = new RemoteSession(helper, baseline, Scale, baselinePassword);
        using var after = new RemoteSession(helper, saved, Scale, password);

        var baselineDraw = await Draw(before, baselinePage, annotations).ConfigureAwait(false);
        var savedDraw = await Draw(after, page, annotations).ConfigureAwait(false);
        return Same(baselineDraw, savedDraw);
    }

    private static async Task<RenderedPage?> Draw(
        RemoteSession session, int page, bool annotations = true)
    {
        try
        {
            return await session.RenderPageAsync(
                page, HelperPriority.Background, annotations).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HelperGaveUpException or InvalidOperationException)
        {
            // Only these two exception types turn into "could not be drawn". Anything else,
            // including cancellation, propagates out of the check.
            return null;
        }
    }

    /// <summary>Same size, same bytes. A page that could not be drawn matches only one that could
    /// not be drawn either.</summary>
    internal static bool Same(RenderedPage? a, RenderedPage? b)
    {
        // The null checks come before any field is read. A null compares equal only to another
        // null.
        if (a is not { } first || b is not { } second)
        {
            return a is null && b is null;
        }

        // The sizes are compared first, so the byte comparison only runs on buffers of matching
        // dimensions.
        return first.Width == second.Width && first.Height == second.Height
            && first.Bgra.AsSpan().SequenceEqual(second.Bgra);
    }
}
