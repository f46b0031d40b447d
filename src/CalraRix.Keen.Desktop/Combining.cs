using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalraRix.Pdf.Core;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Documents;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Core.Forms;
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
            // Opens with the password when one is given; a file that needs none opens without it.
            document = PdfDocument.Load(pdf, password);
            document.SubtypeOverride = FileBytes.ReadSubtypeOverride();
        }
        catch (Exception ex) { message = ex.Message; return CombineOpen.Refused; }

        // A root that is not a dictionary means no usable document, even though parsing threw
        // nothing.
        if (document.Resolve(document.Root) is not PdfDictionary)
        {
            message = "it could not be read as a PDF.";
            return CombineOpen.Refused;
        }
        // Still locked after loading: no password was given, or a wrong one. NeedsPassword rather
        // than Refused, so the caller can keep asking.
        if (document.IsEncrypted)
            return CombineOpen.NeedsPassword;
        // Merging and editing respect what the file's own permissions were written to allow; combining is neither editing nor assembling it, so it does not ask, but it is said.
        bool protectedFile = document.WasDecrypted && !(document.Permissions?.Assembly ?? true);
        // Only the open document is asked to report it: it is refused, and the dialog takes files instead.
        if (reportProtected && protectedFile)
        {
            message = "whoever made it set it so its pages cannot be put into another document";
            return CombineOpen.Refused;
        }
        // The page and signature counts are read once, here, so the list never re-reads the file.
        entry = new CombineEntry(name, document, document.PageCount, openedWithPassword: password is not null, isProtected: protectedFile,
            signatures: FormReader.Read(document).Fields.Count(f => f.Kind == FieldKind.Signature), isOpenDocument: reportProtected);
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
