using System.Text.Json;
using CalraRix.Pdf.Core.Writing;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// Kept recovery copies: each is one .pdf file and one .json description (the original path, display name
/// and the on-disk bytes), and a running Keen owns its slot through an OS-held lock. Listing the folder is the
/// index, so two instances never fight over a numbered slot.
/// </summary>
internal static class Recovery
{
    /// <summary>The upper slot bound; a kept copy is a whole PDF, so this also bounds the disk use.</summary>
    internal const int Slots = 1000;

    private static string? Folder => FolderForTests ?? SettingsFolder.File("Recovery");

    internal static string? FolderForTests { get; set; }

    private static string PdfOf(string folder, string id) => Path.Combine(folder, id + ".pdf");
    private static string InfoOf(string folder, string id) => Path.Combine(folder, id + ".json");
    internal static string LockOf(string folder, string id) => Path.Combine(folder, id + ".lock");

    /// <summary>
    /// Takes the slot's claim: the process-long lock that says this Keen owns it. Null when there is no
    /// settings folder or the slot is already claimed.
    /// </summary>
    public static RecoveryClaim? Claim(string id)
    {
        string? folder = Folder;
        if (folder is null)
            return null;

        try
        {
            Directory.CreateDirectory(folder);
            // FileShare.None makes the open fail while another process holds this lock file, so
            // the open stream is the claim. The file stays in place after release; only the lock
            // matters.
            return new RecoveryClaim(id, new FileStream(LockOf(folder, id), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Held by someone else, or not writable.
            return null;
        }
    }

    /// <summary>
    /// Claims the first free kept-copy slot. A slot is free when neither of its files exists; the test runs
    /// before taking the lock and again under it, and a slot that was filled in between is released.
    /// </summary>
    public static RecoveryClaim? ClaimFreeSlot()
    {
        string? folder = Folder;
        if (folder is null)
            return null;

        // Slots are numbered 1 to 1000 in order, so the lowest free number is reused first. Null
        // means all slots are taken or occupied.
        for (int slot = 1; slot <= Slots; slot++)
        {
            string id = "copy-" + slot.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!Occupied(folder, id))
            {
                // Same test again under the claim.
                RecoveryClaim? claim = Claim(id);
                if (claim is not null)
                {
                    // Another instance may have written this slot between the first test and the
                    // claim; its files win and this claim is released.
                    if (!Occupied(folder, id))
                        return claim;
                    // After the claim is released the loop moves on to the next number.
                    claim.Dispose();
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Writes (or rewrites) the kept copy. The description goes LAST: a crash between the two leaves a .pdf
    /// with no record rather than a record pointing at missing bytes. The held claim is the proof a write is
    /// ours to make; without one Write throws.
    /// </summary>
    public static void Write(RecoveryClaim claim, byte[] pdf, string? originalPath, string displayName, byte[]? onDisk)
    {
        string? folder = Folder;
        if (folder is null)
            return;
        // Checked before any file is touched, so a released claim can never overwrite a slot
        // another instance may now own.
        claim.RequireHeld();

        Directory.CreateDirectory(folder);
        string id = claim.Id;
        SafeFile.Write(PdfOf(folder, id), pdf);

        // When is the local time of this write, and Left and OnDisk sort by it. A rewrite moves
        // the copy later in that order.
        Kept record = new(id, originalPath, displayName, DateTimeOffset.Now, onDisk is null ? null : Convert.ToBase64String(onDisk));
        SafeFile.Write(InfoOf(folder, id), JsonSerializer.SerializeToUtf8Bytes(record));
    }

    /// <summary>Saved or discarded in the editor: off the list, description first.</summary>
    public static void Remove(RecoveryClaim claim)
    {
        string? folder = Folder;
        if (folder is null)
            return;
        claim.RequireHeld();

        // Description first, the reverse of Write's order, so a partial removal leaves only an
        // orphan .pdf, which OnDisk ignores. Delete errors are swallowed.
        try { File.Delete(InfoOf(folder, claim.Id)); } catch { }
        try { File.Delete(PdfOf(folder, claim.Id)); } catch { }
    }

    /// <summary>
    /// Every kept copy no running Keen owns: the claim of each one nobody holds is taken and the copy read
    /// again, oldest first.
    /// </summary>
    public static IReadOnlyList<Kept> Left()
    {
        // Each returned copy holds a claim. The caller must pass the list to LetGo or dispose the
        // claims, or the locks stay held for the life of the process.
        List<Kept> found = [];
        foreach (Kept candidate in OnDisk())
        {
            // Re-read under the claim: the record may have changed or gone before the claim was taken.
            RecoveryClaim? claim = Claim(candidate.Id);
            // A claim that cannot be taken means a running instance owns the copy, so it is
            // skipped.
            if (claim is null)
                continue;

            // The folder is listed again so the record returned is the one current under the
            // claim, not the first read.
            Kept? kept = OnDisk().FirstOrDefault(again => again.Id == candidate.Id);
            if (kept is null)
                claim.Dispose();   // Removed between the two reads: there was nothing to claim
            else
                found.Add(kept with { Claim = claim });
        }

        return found;
    }

    /// <summary>A copy nobody took has its claim released, so another Keen can list it.</summary>
    public static void LetGo(IEnumerable<Kept> kept)
    {
        foreach (Kept recovery in kept)
            if (recovery.Claim is { Taken: false } claim)
                claim.Dispose();
    }

    /// <summary>
    /// The records whose bytes exist, oldest first: no claim taken, nothing deleted, nothing written.
    /// </summary>
    internal static IReadOnlyList<Kept> OnDisk()
    {
        string? folder = Folder;
        if (folder is null || !Directory.Exists(folder))
            return [];

        List<Kept> found = [];
        foreach (string info in Directory.EnumerateFiles(folder, "*.json"))
        {
            try
            {
                Kept? kept = JsonSerializer.Deserialize<Kept>(File.ReadAllText(info));
                // The record's Id must match its file name, and a record whose .pdf is missing is
                // left out.
                if (kept is not null
                    && kept.Id == Path.GetFileNameWithoutExtension(info)
                    && File.Exists(PdfOf(folder, kept.Id)))
                    found.Add(kept);
            }
            catch
            {
                // A description that fails to read is skipped.
            }
        }

        // Oldest first by the time written in the record.
        return found.OrderBy(kept => kept.When).ToList();
    }

    /// <summary>
    /// The bytes: null when the file is simply gone (not a problem to report) or genuinely unreadable, in
    /// which case <paramref name="unreadable"/> carries why.
    /// </summary>
    public static byte[]? Read(Kept kept, out string? unreadable)
    {
        unreadable = null;
        string? folder = Folder;
        if (folder is null)
            return null;

        try
        {
            // Reads are not guarded by a claim; a concurrent rewrite may be read mid-way only if
            // SafeFile.Write does not replace the file whole.
            return File.ReadAllBytes(PdfOf(folder, kept.Id));
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        catch (Exception ex)
        {
            unreadable = ex.Message;
            return null;
        }
    }

    /// <summary>The occupancy test: either file of the slot exists.</summary>
    internal static bool Occupied(string folder, string id) => File.Exists(InfoOf(folder, id)) || File.Exists(PdfOf(folder, id));

    /// <summary>
    /// One kept document. OnDisk is the original file's bytes as Base64 text, null when there were none.
    /// </summary>
    public sealed record Kept(string Id, string? OriginalPath, string DisplayName, DateTimeOffset When, string? OnDisk)
    {
        /// <summary>
        /// Decoded on each access; Base64 text that fails to decode throws FormatException here.
        /// </summary>
        public byte[]? OnDiskFingerprint => OnDisk is null ? null : Convert.FromBase64String(OnDisk);

        /// <summary>The slot this Keen holds (null on records read back from disk).</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public RecoveryClaim? Claim { get; init; }
    }
}

/// <summary>
/// The slot's claim: a file lock for the life of the document. A crashed Keen releases the OS lock and its
/// copies become listable again. Taken marks a copy the user adopted, so LetGo keeps its claim.
/// </summary>
internal sealed class RecoveryClaim(string id, FileStream lockFile) : IDisposable
{
    private FileStream? _lock = lockFile;

    public string Id { get; } = id;

    public bool Taken { get; internal set; }

    /// <summary>Disposed means someone else may own the slot: writes and cleanups stand down.</summary>
    public bool Held => Volatile.Read(in _lock) != null;

    internal void RequireHeld()
    {
        if (!Held)
            throw new InvalidOperationException($"recovery copy {Id} is not held by this Keen");
    }

    /// <summary>
    /// The exchange makes Dispose idempotent: only the first call closes the stream and frees the
    /// OS lock.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _lock, null)?.Dispose();
}
