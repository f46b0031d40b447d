using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalraRix.Pdf.Core;
using CalraRix.Pdf.Core.Documents;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Core.Objects;
using CalraRix.Pdf.Core.Signatures;
using CalraRix.Pdf.Core.Writing;
using CalraRix.Pdf.Rendering;

namespace CalraRix.Keen.Desktop;

// Combining several PDFs into one: parsing the files chosen and putting the documents together. Nothing here touches the screen,
// so it tests without Avalonia; choosing the files is the dialog's own job.
public static class Combining
{
    // The entries' documents put together in the order given, each under its name, written out as one file.
    public static byte[] Combine(IReadOnlyList<CombineEntry> entries)
    {
        // The parts keep the entries' order; each name labels its part in the combined document.
        PdfDocument combined = DocumentCombiner.Combine(entries.Select(e => new CombinePart(e.Document, e.Name)).ToList());
        using MemoryStream output = new();
        new PdfWriter().Write(combined, output);
        return output.ToArray();
    }

    // Which of the two things going wrong with a file is it: needs a password (offer to try one), or won't open (say why and stop).
    public static CombineOpen TryOpen(byte[] pdf, string name, string? password, bool reportProtected, out CombineEntry? entry, out string? message)
    {
        entry = null;
        message = null;
        PdfDocument document;
        try
        {
            // Parses from both the byte array and a stream over the same bytes.
            document = new PdfFileParser().Parse(pdf, new MemoryStream(pdf));
            document.SubtypeOverride = FileBytes.ReadSubtypeOverride();
        }
        catch (Exception ex) { message = ex.Message; return CombineOpen.Refused; }

        // A root object that is free in the object list means no usable document, even though
        // parsing threw nothing.
        if (document.List.IsFree(document.Root))
        {
            message = "it could not be read as a PDF.";
            return CombineOpen.Refused;
        }
        if (document.IsEncrypted)
        {
            if (password is null)
                return CombineOpen.NeedsPassword;
            string? wrong = Keen.RefuseIfCannotOpen(pdf, password);
            // A wrong password reports NeedsPassword again rather than Refused, so the caller can
            // keep asking.
            if (wrong is not null)
                return CombineOpen.NeedsPassword;
            document.Unlock(password);
        }
        // Merging and editing respect what the file's own permissions were written to allow; combining is neither editing nor assembling it, so it does not ask, but it is said.
        bool protectedFile = document.IsEncrypted && !(document.Permissions?.Assembly ?? true);
        // The page and signature counts are read once, here, so the list never re-reads the file.
        entry = new CombineEntry(name, document, PdfPages.Count(document), openedWithPassword: password is not null, isProtected: protectedFile,
            signatures: PdfSignatures.ReadAll(document).Count, isOpenDocument: false);
        return CombineOpen.Added;
    }
}

public enum CombineOpen { Added, NeedsPassword, Refused }

// One file in the combining list, kept whole: its pages, how many signatures it carried (so the form can say the new file will not have them),
// and a title.
public sealed class CombineEntry
{
    internal CombineEntry(string name, PdfDocument document, int pages, bool openedWithPassword, bool isProtected, int signatures, bool isOpenDocument)
    {
        Name = name;
        Document = document;
        Pages = pages;
        OpenedWithPassword = openedWithPassword;
        IsProtected = isProtected;
        Signatures = signatures;
        IsOpenDocument = isOpenDocument;
    }

    public string Name { get; }
    internal PdfDocument Document { get; }
    public int Pages { get; }
    public bool OpenedWithPassword { get; }
    public bool IsProtected { get; }
    public int Signatures { get; }
    public bool IsOpenDocument { get; }

    public string Details
    {
        get
        {
            // Singular for exactly one page; larger counts get group separators, e.g. 1,204 pages.
            List<string> notes = new() { Pages == 1 ? "1 page" : $"{Pages:N0} pages" };
            if (IsOpenDocument)
                notes.Add("the document open now, as it stands");
            if (OpenedWithPassword)
                notes.Add("opened with its password");
            if (Signatures > 0)
                notes.Add(Signatures == 1 ? "its digital signature will not carry over" : $"its {Signatures} digital signatures will not carry over");
            return string.Join("; ", notes);
        }
    }
}
