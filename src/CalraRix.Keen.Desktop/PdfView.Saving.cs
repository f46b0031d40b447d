using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CalraRix.Pdf.Core.Writing;
using CalraRix.Pdf.Rendering.Helper;

namespace CalraRix.Keen.Desktop;

public partial class PdfView
{
    /// <summary>
    /// Saves the working copy to <paramref name="path"/>, or says why it did not. Over the file it came from, the file
    /// must still be what was read (unless <paramref name="replaceChanged"/>); when the settings ask for it and
    /// <paramref name="unchecked_"/> is not set, the written copy is drawn page by page against what was shown, and put
    /// in place only if every page matches. Refusals other than those the caller can offer a way past are said in the
    /// status line, and come back as <see cref="SaveRefusal.None"/>.
    /// </summary>
    private async Task<(bool Saved, SaveRefusal Refusal)> Save(string path, bool replaceChanged = false, bool unchecked_ = false)
    {
        if (_edit is not { } edit || _pdf is not { } shown || IsSaving)
        {
            return (false, SaveRefusal.None);
        }
        string name = Path.GetFileName(path);
        if (IsOpenElsewhere?.Invoke(path) == true)
        {
            return (false, SaveRefusal.OpenElsewhere);
        }
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly))
        {
            return (false, SaveRefusal.ReadOnly);
        }

        // Only the file this document was read from is expected to be as it was read.
        bool ownFile = _path is not null && FileIdentity.Same(_path, path);
        byte[]? expectedOnDisk = ownFile && !replaceChanged ? _onDisk : null;
        bool checking = _settings.CheckSavesPageByPage && !unchecked_;
        string? password = _password;
        byte[]? baseline = _baseline;
        string? baselinePassword = _baselinePassword;
        var fromBaseline = checking ? FromBaseline(edit.Pages) : null;
        var progress = new Progress<(int Done, int Pages)>(p => ShowSaveProgress(name, p.Done, p.Pages));
        using var stop = new CancellationTokenSource();
        using var finishNow = new CancellationTokenSource();

        // The copy written is drawn page by page against the one shown, turned pages against the file they came from.
        void CheckWritten(byte[] written)
        {
            var (turnedBack, from) = AsTheBaselineHadIt(written, password, fromBaseline);
            var difference = SavedCopyCheck.FirstDifferenceAsync(PdfHelper.Shared, shown, written, password, progress,
                stop.Token, finishNow.Token, baseline, baselinePassword, from, turnedBack).GetAwaiter().GetResult();
            if (difference is not null)
            {
                throw new SavedCopyDiffersException(difference, name, SavedCopyDiffersException.Keep(path, written));
            }
        }

        BeginSaving(name, stop, finishNow, checking);
        try
        {
            await Task.Run(() => edit.SaveTo(path, DateTimeOffset.Now, expectedOnDisk, checking ? CheckWritten : null));
        }
        catch (FileChangedOnDiskException)
        {
            return (false, SaveRefusal.ChangedOnDisk);
        }
        catch (FileMissingOnDiskException)
        {
            return (false, SaveRefusal.MissingOnDisk);
        }
        catch (OperationCanceledException) when (_saveElsewhere)
        {
            return (false, SaveRefusal.Elsewhere);
        }
        catch (OperationCanceledException)
        {
            PageLabel.Text = $"Not saved: stopped. {name} is as it was.";
            return (false, SaveRefusal.None);
        }
        catch (PermissionsNotKeptException)
        {
            return (false, SaveRefusal.PermissionsNotKept);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or ReadOnlyFileException)
        {
            // The folder takes no new file, so the save has to go somewhere else.
            return (false, SaveRefusal.Elsewhere);
        }
        catch (Exception ex)
        {
            PageLabel.Text = $"Not saved: {ex.Message}";
            return (false, SaveRefusal.None);
        }
        finally
        {
            EndSaving();
        }

        // What is on disk now is the new baseline: the next save is checked against it, and expects to find it there.
        _path = path;
        _displayName = name;
        _onDisk = FileFingerprint.OfFile(path);
        _pdf = FileBytes.Read(path);
        TakeBaseline(_pdf, password);
        _recovery.Forget();
        PageLabel.Text = $"Saved {name}";
        Saved?.Invoke(this, path);
        UpdateTitle();
        return (true, SaveRefusal.None);
    }
}
