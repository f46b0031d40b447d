using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CalraRix.Pdf.Core;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Core.Writing;
using CalraRix.Pdf.Rendering;
using CalraRix.Pdf.Rendering.Helper;
using CalraRix.Pdf.Viewer;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Opening and closing: a file read, unlocked and measured off the UI thread into a prepared document; a recovered copy
/// the same way; the document closed again; a large file entered for editing after all; and the place a file was read
/// at, remembered and gone back to.
/// </summary>
public partial class PdfView
{
    /// <summary>
    /// Reads a file and makes it ready to show: asks for its password until the right one is given or the question is
    /// cancelled, measures its pages in the helper, and opens its working copy. Null when it cannot be opened, with
    /// <see cref="OpenFailure"/> saying why (null too when the reader cancelled the password).
    /// </summary>
    internal async Task<PreparedDocument?> PrepareFile(string path)
    {
        OpenFailure = null;
        string name = Path.GetFileName(path);
        byte[] pdf;
        byte[] onDisk;
        try
        {
            // Taken before the bytes, so a change made while they are read is one Save notices.
            onDisk = FileFingerprint.OfFile(path);
            pdf = await Task.Run(() => FileBytes.Read(path));
        }
        catch (Exception ex)
        {
            return Refused(ex);
        }

        if (await Unlock(pdf, name) is not (var password, var sizes))
        {
            return null;
        }

        try
        {
            var document = await Task.Run(() => Prepare(pdf, path, name, password, sizes, true));
            return document with { OnDisk = onDisk };
        }
        catch (Exception ex)
        {
            return Refused(ex);
        }
    }

    /// <summary>
    /// Makes a recovered copy ready to show, as the unsaved document it was: under its own name, saving to the file it
    /// came from, and carrying the claim on the copy so that only this document goes on keeping it.
    /// </summary>
    internal async Task<PreparedDocument?> PrepareRecovered(byte[] content, string? originalPath, string displayName,
        byte[]? onDisk, RecoveryClaim claim)
    {
        OpenFailure = null;
        if (await Unlock(content, displayName) is not (var password, var sizes))
        {
            return null;
        }

        try
        {
            var document = await Task.Run(() => Prepare(content, originalPath, displayName, password, sizes, false));
            return document with { OnDisk = onDisk, Recovery = claim };
        }
        catch (Exception ex)
        {
            return Refused(ex);
        }
    }

    /// <summary>
    /// Measures the document's pages in the helper, asking for the password for as long as it is protected and the
    /// reader gives one. Null when it was refused or the reader cancelled.
    /// </summary>
    private async Task<(string? Password, IReadOnlyList<PdfPageSize> Sizes)?> Unlock(byte[] pdf, string name)
    {
        string? password = null;
        bool retried = false;
        while (true)
        {
            try
            {
                return (password, await PdfHelper.Shared.MeasureAsync(pdf, password));
            }
            catch (PasswordRequiredException) when (Owner is { } owner)
            {
                password = await PasswordDialog.Ask(owner, name, retried);
                if (password is null)
                {
                    PageLabel.Text = $"{name} was not opened: it needs its password.";
                    return null;
                }
                // After the first answer the question says the last one was wrong.
                retried = true;
            }
            catch (Exception ex)
            {
                Refused(ex);
                return null;
            }
        }
    }

    /// <summary>Says why a document was not opened; nothing was prepared.</summary>
    private PreparedDocument? Refused(Exception ex)
    {
        OpenFailure = ex.Message;
        PageLabel.Text = $"Cannot open: {ex.Message}";
        return null;
    }

    /// <summary>
    /// Opens the working copy of measured bytes: one of a file on disk is not dirty until edited, one held only in memory
    /// is unsaved from the start. A document the engine declines is still shown, read-only, with the reason, and with the
    /// limit it passed when it was too large.
    /// </summary>
    private static PreparedDocument Prepare(byte[] pdf, string? path, string? displayName, string? password,
        IReadOnlyList<PdfPageSize> sizes, bool onDisk)
    {
        if (onDisk)
        {
            var opened = PdfEditSession.Open(pdf, password);
            return new PreparedDocument(pdf, path, displayName, password, sizes, opened.Session, opened.DeclineReason,
                null, opened.TooLarge);
        }

        var session = PdfEditSession.TryCreate(pdf, out string? declineReason, password);
        return new PreparedDocument(pdf, path, displayName, password, sizes, session, declineReason, null);
    }

    /// <summary>
    /// Closes the document: its place is remembered, everything in progress ends, its recovery copy is let go of, and
    /// the view is left empty.
    /// </summary>
    public void CloseDocument()
    {
        RememberWhereWeWere();
        _placeOnShow = null;
        ClearSearch();
        EndTyping(keep: false);
        CancelPendingSignature();
        _armed = null;
        _lastPlaced = null;
        CancelDrag();
        HideNoteTip();
        _recovery.Forget();

        _realized.Clear();
        _byObjectNumber.Clear();
        _currentPage = null;
        _textSelection = null;
        _thumbsGeneration++;
        _heavyGeneration++;
        _thumbs.ReplaceAll([]);
        _pages.ReplaceAll([]);

        _edit = null;
        _pdf = null;
        _path = null;
        _onDisk = null;
        _displayName = null;
        _password = null;
        _form = null;
        TakeBaseline(null, null);
        LoadNavigation();

        ReadOnlyBadge.IsVisible = RecoveredBadge.IsVisible = UnlockedBadge.IsVisible = false;
        HeavyBar.IsVisible = FormBar.IsVisible = false;
        PageLabel.Text = "Open a PDF to begin";
        UpdateEditCommands();
    }

    /// <summary>Keeps the unsaved work as a recovery copy, offered again if Keen stops before it is saved.</summary>
    private void KeepForRecovery()
    {
        if (_edit is { IsDirty: true } && _pdf is { } pdf)
        {
            _recovery.Keep(pdf, _path ?? "", BaseName(), _onDisk);
        }
    }

    /// <summary>Remembers where in the file the reader is, and how it is shown, for the next time it is opened.</summary>
    private void RememberWhereWeWere()
    {
        if (_path is not null && _placeOnShow is { } waiting)
        {
            // Never shown since it was opened: the place it was opened at still stands.
            _settings.RememberPlace(_path, new ReadingView(waiting, _zoom.Mode, _zoom.Percent, _spread));
            return;
        }
        if (_path is null || _pages.Count == 0 || Scroll is null
            || PageViewport.At(PagesList, Scroll, _pages, 0, _spread) is not { } place)
        {
            return;
        }
        _settings.RememberPlace(_path, new ReadingView(place, _zoom.Mode, _zoom.Percent, _spread));
    }

    /// <summary>Shows the file at the zoom and with the spread it was last read with.</summary>
    private void RestoreZoom(ReadingView place)
    {
        if (place.Mode == ZoomMode.Custom)
        {
            _zoom.SetPercent(place.Percent);
        }
        else
        {
            _zoom.SetMode(place.Mode);
        }
        UseSpread(place.Spread);
    }

    /// <summary>Shows a new file as the settings say: fitted to its width or its whole page, or at 100%.</summary>
    private void ApplyStartZoom()
    {
        switch (_settings.StartZoom)
        {
            case StartZoom.WholePage:
                _zoom.SetMode(ZoomMode.FitPage);
                break;
            case StartZoom.ActualSize:
                _zoom.SetPercent(100);
                break;
            default:
                _zoom.SetMode(ZoomMode.FitWidth);
                break;
        }
        UseSpread(_settings.StartSpread);
    }

    /// <summary>Where a file opened behind another goes back to once it is shown (<see cref="Activate"/>).</summary>
    private ReadingPosition? _placeOnShow;

    /// <summary>
    /// Scrolls back to where the file was left, once its pages are laid out at the zoom just restored; unless another
    /// file has taken its place meanwhile.
    /// </summary>
    private void RestoreScroll(string? path, ReadingPosition place)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_path != path || Scroll is null || _pages.Count == 0)
            {
                return;
            }
            if (!IsEffectivelyVisible)
            {
                // Another file was brought in front first: this one goes back to its place when it is shown.
                _placeOnShow = place;
                return;
            }
            PageViewport.ScrollToPlace(PagesList, Scroll, _pages, place, _spread);
            UpdateCurrentPage();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>Goes to a page: while presenting, lays the pages out one to a screen and shows that one alone.</summary>
    private void GoToPage(int index)
    {
        if (_presenting is null)
        {
            ScrollToPage(index);
            return;
        }
        LayOutForPresenting(index);
        ShowPresentHint();
    }
}
