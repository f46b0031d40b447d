using Serilog;

namespace CalraRix.Keen.Desktop;

/// <summary>The copy of a document's unsaved work that Keen keeps, writing the display name alongside it.</summary>
internal sealed class RecoveryCopy
{
    /// <summary>One parcel: what sits under the lock until the writer takes it. The bytes of the file on disk ride along
    /// with it, and are null where there is none.</summary>
    private (byte[] Pdf, string Path, string Name, byte[]? OnDisk)? _pending;
    /// <summary>
    /// True from the moment a writer task is started until that task finds nothing pending under
    /// the lock, so at most one writer task runs per copy.
    /// </summary>
    private bool _writing;

    /// <summary>Advanced by anything that means the copy must no longer stand. The writer re-reads it after its write has
    /// landed on disk, and removes what it wrote if it moved while the copy was being forgotten.</summary>
    private int _generation;

    /// <summary>
    /// The slot this copy writes to. While it is null, or no longer held, the writer claims a free slot for itself.
    /// </summary>
    private RecoveryClaim? _claim;

    /// <summary>The copy has been let go: the slot is released once the writer has nothing left to write.</summary>
    private bool _letGo;

    /// <summary>
    /// Set only by Forget and cleared by Keep; the writer removes its finished write only when this
    /// is set and the generation moved, so LetGo leaves the copy on disk.
    /// </summary>
    private bool _forgotten;

    /// <summary>The ID of the slot carrying this copy.</summary>
    private string? _id;

    /// <summary>
    /// Guards every field above; Recovery.Remove and claim disposal are done under it, so a write
    /// in flight cannot race a forget or release.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>The write now in flight (or already finished), so that a caller can wait until everything this copy
    /// wrote has landed on disk, rather than racing it.</summary>
    internal Task Written { get; private set; } = Task.CompletedTask;

    /// <param name="claim">
    /// A slot a document is taking over FROM ANOTHER ONE, rather than a slot of its own.
    /// </param>
    public RecoveryCopy(RecoveryClaim? claim = null)
    {
        _claim = claim;
        // Marking the slot taken keeps whoever handed it over from treating it as free or reusing
        // it.
        if (claim is not null) claim.Taken = true;
        _id = claim?.Id;
        CarriesOn = claim is not null;
    }

    /// <summary>The ID of the slot carrying this copy, if one has been given a slot yet.</summary>
    public string Id => Volatile.Read(ref _id) ?? "";

    /// <summary>True of a copy that took OVER another one's slot.</summary>
    public bool CarriesOn { get; }

    /// <summary>Test-only: runs on the writer task as it picks one piece of work up, before it begins to write it.</summary>
    internal static Action? WriteBeginsForTests { get; set; }

    public void Keep(byte[] pdf, string path, string name, byte[]? onDisk)
    {
        lock (_gate)
        {
            // Only the newest copy and the newest name are of any use, so each one silently replaces the last, and a
            // writer that is already going will write whatever is under the lock by the time it reaches it.
            _pending = (pdf, path, name, onDisk);
            // A fresh Keep revives a copy that was let go or forgotten, so the slot is no longer
            // released once the writer finishes.
            _letGo = false;
            _forgotten = false;
            if (_writing) return;

            _writing = true;
            Written = Task.Run(WriteWhatIsPending);
        }
    }

    /// <summary>The document is being taken apart: the copy and its slot stop standing.</summary>
    public void Forget()
    {
        lock (_gate)
        {
            _pending = null;
            _generation++;
            _forgotten = true;

            // Only a slot that is still held is removed; one already released may belong to
            // another document by now.
            if (_claim is { Held: true } copyOfItsOwn) Recovery.Remove(copyOfItsOwn);
            StopHolding();
        }
    }

    /// <summary>The document has been left: nothing more is written, and the slot is released, but the copy on disk
    /// stays.</summary>
    public void LetGo()
    {
        lock (_gate)
        {
            _pending = null;
            _generation++;
            StopHolding();
        }
    }

    private void StopHolding()
    {
        _letGo = true;
        // While a writer runs, it still needs the claim; it disposes it itself when it finds
        // nothing pending and sees the copy let go.
        if (!_writing)
        {
            _claim?.Dispose();
            _claim = null;
        }
    }

    private void WriteWhatIsPending()
    {
        while (true)
        {
            (byte[] Pdf, string Path, string Name, byte[]? OnDisk) request;
            int generation;

            RecoveryClaim? claim;
            lock (_gate)
            {
                if (_pending is not { } work)
                {
                    _writing = false;
                    if (_letGo)
                    {
                        _claim?.Dispose();
                        _claim = null;
                    }

                    return;
                }

                request = work;
                _pending = null;
                // Taken together with the request under the lock, so a Forget that lands after
                // this point shows up as a moved generation once the write ends.
                generation = _generation;

                // A slot that was released, or never given, is replaced by a free one; if none can
                // be claimed, the request is dropped and the loop moves on to whatever is pending
                // next.
                if (_claim is not { Held: true }) _claim = Recovery.ClaimFreeSlot();
                if (_claim is not null) Volatile.Write(ref _id, _claim.Id);
                claim = _claim;
            }

            if (claim is null)
            {
                Log.Warning("A recovery copy could not be written: it could not be claimed");
                // The request has already been taken, so this piece of work is lost; the loop
                // still has to run, to clear the writing flag and release the slot.
                continue;
            }

            try
            {
                WriteBeginsForTests?.Invoke();
                Recovery.Write(claim, request.Pdf, request.Path, request.Name, request.OnDisk);
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "A recovery copy could not be written");
            }

            // The document may have been taken apart while the write was running; then what was just written must not
            // stand.
            lock (_gate)
            {
                // LetGo also advances the generation, but its copy must stay on disk, which is why
                // the forgotten flag is checked as well.
                if (generation != _generation && _forgotten) Recovery.Remove(claim);
            }
        }
    }
}
