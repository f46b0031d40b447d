/*
 * Lets the user insert pages into the current document and edit a heavy PDF on request.
 * InsertPages reads a picked PDF and hands its bytes to the edit session held in _edit.
 * MeasureForEditingAsync and EditAnyway do their work off the UI thread and share
 * _heavyGeneration, _pdf and the Edit anyway button. They use these to drop results that arrive
 * after the view has moved on.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CalraRix.Pdf.Core;
using CalraRix.Pdf.Core.Editing;

namespace CalraRix.Keen.Desktop;

public partial class PdfView : UserControl
{
    private static readonly FuncTemplate<Panel?> WrapItemsPanel =
        new(() => new WrapPanel { Orientation = Orientation.Horizontal });

    public async void InsertPages()
    {
        if (_edit is null)
        {
            return;
        }
        var picked = await Owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Insert pages from PDF",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("PDF documents") { Patterns = ["*.pdf"] }],
        });
        if (picked.Count == 0)
        {
            return;
        }
        var file = picked[0].TryGetLocalPath();
        if (file is null)
        {
            return;
        }
        byte[] source;
        try
        {
            source = FileBytes.Read(file);
        }
        catch (Exception ex)
        {
            PageLabel.Text = $"Cannot insert: {ex.Message}";
            return;
        }

        var selected = SelectedIndices();
        // Inserts before the first selected index, or appends when nothing is selected; with 5
        // pages and no selection, at is 5.
        var at = selected.Count > 0 ? selected[0] : _pages.Count;
        // A failure comes back through reason and leaves the view unchanged, so only a success
        // reaches SyncToEditedDocument.
        if (!_edit.TryInsert(source, at, out var reason))
        {
            PageLabel.Text = $"Cannot insert {Path.GetFileName(file)}: {reason}";
            return;
        }
        SyncToEditedDocument();
        PageLabel.Text = $"Inserted {Path.GetFileName(file)}";
    }

    private async Task MeasureForEditingAsync(byte[] pdf, string? password, int generation)
    {
        var cost = await Task.Run(() => PdfEditSession.MeasureForEditing(pdf, password, null));
        // Drops the result if another document was loaded, editing has begun, or EditAnyway has
        // disabled the button, so a late measurement can't overwrite the bar.
        if (generation != _heavyGeneration || _edit is not null || !EditAnywayButton.IsEnabled)
        {
            return;
        }
        HeavyBarText.Text = HeavyWords.Before(cost);
        // Past the ceiling, no Edit anyway is offered.
        EditAnywayButton.IsVisible = !cost.PastCeiling;
    }

    private async Task EditAnyway()
    {
        var pdf = _pdf;
        if (pdf is null || _edit is not null)
        {
            return;
        }
        // These are captured before the await so the check afterwards compares against the
        // document as it was at the click.
        var generation = _heavyGeneration;
        var password = _password;
        EditAnywayButton.IsEnabled = false;
        HeavyBarText.Text = "Opening it for editing. The rest of Keen keeps working meanwhile.";
        var result = await Task.Run(() => PdfEditSession.OpenHeavy(pdf, password));
        if (generation != _heavyGeneration || pdf != _pdf)
        {
            // The opened session is discarded, and releasing its memory waits for background
            // priority.
            Dispatcher.UIThread.Post(GiveMemoryBack, DispatcherPriority.Background);
            return;
        }
        EditAnywayButton.IsVisible = false;
        var session = result.Session;
        // The session is used only when the engine's page count equals the renderer's, as the
        // mismatch message below reports.
        if (session is not null && session.Pages.Count == _pages.Count)
        {
            _edit = session;
            TakeBaseline(_pdf, _password);
            BindPagesToEdit();
            ShowReadOnlyBadge(null);
            UpdateEditCommands();
            LoadNavigation();
            HeavyBarText.Text = HeavyWords.Editing(session.EstimatedMemory,
                GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
            return;
        }
        var tooLarge = result.TooLarge;
        // A computer-sized limit shows that limit; a mismatched session reports the count
        // disagreement; otherwise the engine's decline reason is shown.
        HeavyBarText.Text = tooLarge is not null && tooLarge.Kind == TooLargeKind.Computer
            ? HeavyWords.PastHalf(tooLarge.Limit)
            : result.Session is not null
                ? "Keen still cannot edit this file: the renderer and the engine disagree about its page count. Nothing in the file was changed."
                : $"Keen still cannot edit this file: {result.DeclineReason}. Nothing in the file was changed.";
    }
}
