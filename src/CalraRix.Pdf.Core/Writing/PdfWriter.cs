using System.Globalization;
using System.IO;
using System.Linq;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Documents;
using CalraRix.Pdf.Core.Encryption;

namespace CalraRix.Pdf.Core.Writing;

/// <summary>
/// Serializes a <see cref="PdfDocument"/> as a fresh, classic (non-object-stream) PDF.
/// </summary>
public sealed class PdfWriter
{
    public void Write(PdfDocument document, Stream output) => Write(document, output, protect: true);

    /// <summary>
    /// Serializes <paramref name="document"/> without the protection it would be
    /// saved with, leaving the document itself unchanged.
    /// </summary>
    public void WriteUnprotectedForPrinting(PdfDocument document, Stream output) =>
        Write(document, output, protect: false);

    private void Write(PdfDocument document, Stream output, bool protect)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(output);

        // Refuses objects still in their encrypted form, which would otherwise be written out with
        // no /Encrypt entry to decrypt them by.
        if (document.IsEncrypted)
        {
            throw new InvalidOperationException(
                "This document is encrypted and its contents have not been decrypted, so writing it would produce a file that"
                + " claims not to be encrypted but cannot be read.");
        }

        var serializer = new PdfSerializer(output);

        // Header, with a binary comment of four high bytes so that tools treat the file as binary rather than as
        // text of a guessable encoding.
        serializer.WriteAscii("%PDF-" + document.Version + "\n");
        serializer.WriteRaw(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A });

        IReadOnlyDictionary<int, PdfIndirectObject> objects = document.Objects;
        int encryptNumber = -1;
        if (protect && document.Protection is { } protection)
        {
            // Only the copy being written is encrypted; the document keeps its plain objects. The copy is
            // sorted, so that objects, and so their offsets, are written in number order.
            var encrypted = DocumentEncryptor.Encrypted(objects, protection.Handler, protection.EncryptMetadata);

            // An /Encrypt dictionary is the only thing in the file that must not itself be encrypted, and it
            // is added only for the save.
            encryptNumber = encrypted.Count == 0 ? 1 : encrypted.Keys.Max() + 1;
            encrypted[encryptNumber] = new PdfIndirectObject(encryptNumber, 0, protection.Dictionary);
            objects = encrypted;
        }

        var offsets = WriteObjects(serializer, objects);

        long xrefOffset = serializer.Position;
        serializer.WriteAscii("xref\n");

        // Object zero is the head of the free list; every other written object is in use.
        foreach ((int start, List<int> run) in XrefSubsections.Runs(offsets.Keys.Prepend(0)))
        {
            serializer.WriteAscii($"{start} {run.Count}\n");
            foreach (int number in run)
            {
                if (number == 0)
                {
                    // Every xref entry is exactly 20 bytes, ending in CR LF; 65535 is the
                    // free-list head's generation.
                    serializer.WriteAscii("0000000000 65535 f\r\n");
                }
                else
                {
                    // Offsets are ten digits and generations five, as the fixed-width xref entries
                    // require.
                    string offset = offsets[number].ToString("D10", CultureInfo.InvariantCulture);
                    string generation = objects[number].Generation.ToString("D5", CultureInfo.InvariantCulture);
                    serializer.WriteAscii($"{offset} {generation} n\r\n");
                }
            }
        }

        // Size is one past the highest object number, counting the /Encrypt object when there is
        // one.
        int size = objects.Count == 0 ? 1 : objects.Keys.Max() + 1;
        serializer.WriteAscii("trailer\n");
        serializer.WriteObject(BuildTrailer(document, size, encryptNumber));
        serializer.WriteAscii("\nstartxref\n" + xrefOffset.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
    }

    /// <summary>Writes each object as <c>N G obj … endobj</c>, in the order given, and returns where each one begins.</summary>
    internal static SortedDictionary<int, long> WriteObjects(PdfSerializer serializer, IReadOnlyDictionary<int, PdfIndirectObject> objects)
    {
        var offsets = new SortedDictionary<int, long>();
        foreach ((int number, PdfIndirectObject obj) in objects)
        {
            // Recorded before the "obj" line, since an xref offset points at the object number
            // itself.
            offsets[number] = serializer.Position;
            serializer.WriteAscii($"{number} {obj.Generation} obj\n");
            serializer.WriteObject(obj.Value);
            serializer.WriteAscii("\nendobj\n");
        }
        return offsets;
    }

    /// <remarks>
    /// <para>
    /// The file is written through a temporary file in the same folder, and the
    /// temporary file is only moved over the original after it has been read back
    /// and found to hold the same objects: a save that cannot be read back as what
    /// was written is never put where it would pass for the original.
    /// </para>
    /// <para>
    /// When <paramref name="expectedOnDisk"/> is given, it is also checked against the
    /// fingerprint of what is actually on disk immediately before the move, so that a
    /// save that lost a race with another program never overwrites what that program wrote.
    /// </para>
    /// </remarks>
    public void WriteToFile(
        PdfDocument document,
        string path,
        Action<PdfDocument>? verifyReloaded = null,
        byte[]? expectedOnDisk = null,
        Action<byte[]>? checkWritten = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Resolved once, so the existence check, the replace and the fingerprint check all refer
        // to the same file.
        string full = SafeFile.ThroughLinks(Path.GetFullPath(path));

        // Where the file that was read has gone, there is nothing to compare
        // against, so nothing is written over whatever is there now.
        if (expectedOnDisk != null && !File.Exists(full))
        {
            throw new FileMissingOnDiskException(full);
        }

        SafeFile.Replace(full, output =>
        {
            if (document.SavesByAppending)
            {
                AppendWriter.Write(document, output);
            }
            else
            {
                Write(document, output);
            }
        }, temp =>
        {
            Verify(document, temp, verifyReloaded);

            // An appended save must begin with the original's bytes unchanged.
            if (document.Append is { } appended && !StartsWithOriginal(temp, appended.Original))
            {
                throw new IOException(
                    "The saved file does not begin with the signed original, so the original was left alone.");
            }

            // Checked here, because this is the only place the written file is
            // read back before it is put in place.
            checkWritten?.Invoke(File.ReadAllBytes(temp));

            if (expectedOnDisk != null)
            {
                if (!File.Exists(full))
                {
                    throw new FileMissingOnDiskException(full);
                }

                // Compared as late as possible, just before the move, to narrow the window in
                // which another program could write unnoticed.
                if (!FileFingerprint.OfFile(full).AsSpan().SequenceEqual(expectedOnDisk))
                {
                    throw new FileChangedOnDiskException(full);
                }
            }
        });
    }

    public void WriteAppended(PdfDocument document, Stream output)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(output);

        AppendWriter.Write(document, output);
    }

    private static bool StartsWithOriginal(string path, byte[] original)
    {
        using var file = File.OpenRead(path);
        // A file shorter than the original cannot contain it, and ReadExactly below would throw on
        // it.
        if (file.Length < original.Length)
        {
            return false;
        }

        var head = new byte[original.Length];
        file.ReadExactly(head);
        return head.AsSpan().SequenceEqual(original);
    }

    /// <summary>
    /// Whether Keen would be refused permission to write to <paramref name="path"/>,
    /// either because its attributes say it is read-only or because access control
    /// denies writing to the file itself.
    /// </summary>
    internal static bool IsReadOnly(string path)
    {
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly))
        {
            return true;
        }

        try
        {
            // Opening for writing, not reading, is the only way to learn whether access control
            // allows writing; the file is neither truncated nor changed.
            using (new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            {
                return false;
            }
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
        catch (IOException)
        {
            // Someone else holds the file, which is not something a read-only
            // notice could improve on: the save has its own message for it.
            return false;
        }
    }

    private static void Verify(PdfDocument source, string temp, Action<PdfDocument>? verifyReloaded)
    {
        PdfDocument reloaded;
        try
        {
            byte[] written = File.ReadAllBytes(temp);
            // A protected save is read back with the same protection, so a file that does not
            // decrypt is caught here.
            reloaded = source.Protection is { } protection
                ? PdfDocument.LoadUnlocked(written, protection)
                : PdfDocument.LoadWritten(written);
        }
        catch (PdfTooLargeException exception) when (exception.Kind == TooLargeKind.Computer)
        {
            // Not a broken file, and no answer about whether this one was
            // saved properly, so it is said apart from the `catch` below.
            throw new IOException(
                "checking the saved copy would take more than "
                    + Filters.DecodeBudget.Size(exception.Limit)
                    + " of memory, which, with what Keen already uses, is over half of this computer's, so"
                    + " your file was left as it was. Closing other documents frees memory.",
                exception);
        }
        catch (Exception exception)
        {
            throw new IOException(
                "The written file could not be read back, so the original was left alone. (" + exception.Message + ")",
                exception);
        }

        if (source.Protection is not null && !reloaded.WasDecrypted)
        {
            throw new IOException(
                "The written file is not protected, though the document it came from was. The original was left alone.");
        }

        // Keys are compared in order; a dropped or renumbered object fails here.
        if (!reloaded.Objects.Keys.SequenceEqual(source.Objects.Keys))
        {
            throw new IOException(
                "The written file does not contain the same objects as the document, so the original was left alone.");
        }

        if (reloaded.Resolve(reloaded.Root) is not PdfDictionary)
        {
            throw new IOException("The written file has no readable catalog, so the original was left alone.");
        }

        foreach ((int number, PdfIndirectObject value) in source.Objects)
        {
            if (value.Value is not PdfStream stream)
            {
                continue;
            }

            // Raw bytes are compared, not decoded data, so a change in a filter's output cannot
            // hide behind decoding.
            if (!reloaded.Objects.TryGetValue(number, out PdfIndirectObject? written) ||
                written.Value is not PdfStream rewritten)
            {
                throw new IOException(
                    "Object " + number + " is not a stream in the written file, so the original was left alone.");
            }

            if (!rewritten.RawData.AsSpan().SequenceEqual(stream.RawData))
            {
                throw new IOException(
                    "The written file's object " + number
                        + " does not read back as what was saved, so the original was left alone.");
            }
        }

        VerifyStreamsStillDecode(source, reloaded);

        verifyReloaded?.Invoke(reloaded);
    }

    /// <summary>
    /// Refuses a saved copy that reads back but does not decode, which reading
    /// the objects back as streams could not reveal, because nothing decodes a
    /// stream while it is being read. Only where the document decodes now, so
    /// that a stream that was not decodable before this save (an image with a
    /// filter this library cannot run) is not a reason to refuse one.
    /// </summary>
    private static void VerifyStreamsStillDecode(PdfDocument source, PdfDocument reloaded)
    {
        // One budget is shared across every stream this check decodes.
        var budget = Filters.DecodeBudget.Unlimited();
        foreach ((int number, PdfIndirectObject value) in source.Objects)
        {
            // Skipped when the object is no stream, when it did not decode before, or when its
            // written copy decodes too.
            if (value.Value is not PdfStream stream || !Decodes(stream, budget)
                || (reloaded.Objects.TryGetValue(number, out PdfIndirectObject? written)
                    && written.Value is PdfStream rewritten && Decodes(rewritten, budget)))
            {
                continue;
            }

            throw new IOException(
                "The written file's object " + number + " no longer decodes, though it did before the save, so the original"
                + " was left alone. The file would have been unreadable to other PDF software even though it reads back"
                + " correctly here.");
        }
    }

    private static bool Decodes(PdfStream stream, Filters.DecodeBudget budget)
    {
        try
        {
            Filters.StreamDecoder.Check(stream, budget);
            return true;
        }
        catch (PdfTooLargeException)
        {
            // A limit, not a broken stream: propagates to the save's one
            // report of what was refused and why.
            throw;
        }
        catch
        {
            return false;
        }
    }

    private static PdfDictionary BuildTrailer(PdfDocument document, int size, int encryptNumber)
    {
        var trailer = new PdfDictionary();
        trailer.Set(PdfName.Size, new PdfInteger(size));
        CopyIfPresent(document.Trailer, trailer, PdfName.Root);
        CopyIfPresent(document.Trailer, trailer, new PdfName("Info"));
        CopyIfPresent(document.Trailer, trailer, new PdfName("ID"));
        if (encryptNumber >= 0)
        {
            trailer.Set(new PdfName("Encrypt"), new PdfReference(encryptNumber, 0));
        }
        return trailer;
    }

    internal static void CopyIfPresent(PdfDictionary source, PdfDictionary target, PdfName key)
    {
        PdfObject? value = source.Get(key);
        if (value is not null)
        {
            target.Set(key, value);
        }
    }
}
