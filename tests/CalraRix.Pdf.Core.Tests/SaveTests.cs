/*
 * Checks how edits reach disk. A signed PDF, indexed either by an xref table or by a
 * cross-reference stream, is saved as bytes appended to the original, and it still reopens with
 * its edits and its signature. SaveTo, given a fingerprint taken at open, refuses to overwrite a
 * file changed or deleted since. FileIdentity tells a symbolic link to a file apart from a
 * separate file with equal bytes. TempFile gives each test a file in its own fresh temp folder,
 * and WithXrefStream builds the stream-indexed variant of the same objects that TestPdfs.Write
 * indexes with a table.
 */
using System.Text;
using CalraRix.Pdf.Core.Documents;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Core.Writing;

namespace CalraRix.Pdf.Core.Tests;

public class SaveTests
{
    /// <summary>Two pages, and a signature field whose value is a signature dictionary, so the file counts as signed.</summary>
    private static readonly string[] Signed =
    [
        "<< /Type /Catalog /Pages 2 0 R /AcroForm << /SigFlags 3 /Fields [6 0 R] >> >>",
        "<< /Type /Pages /Kids [4 0 R 8 0 R] /Count 2 >>",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents 5 0 R /Annots [6 0 R] >>",
        "<< /Length 35 >>\nstream\nBT /F1 24 Tf 72 700 Td (One) Tj ET\nendstream",
        "<< /FT /Sig /T (Signature1) /V 7 0 R /Type /Annot /Subtype /Widget /Rect [0 0 0 0] /P 4 0 R >>",
        "<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached /ByteRange [0 10 20 30] /Contents <3082> >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 9 0 R >>",
        "<< /Length 35 >>\nstream\nBT /F1 24 Tf 72 700 Td (Two) Tj ET\nendstream",
    ];

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ASignedFileIsSavedByAppendingToItsOriginalBytes(bool xrefStream)
    {
        // Both variants hold the same nine objects; only the way they are indexed differs.
        byte[] original = xrefStream ? WithXrefStream(Signed) : TestPdfs.Write(Signed);
        string path = TempFile(original);
        var session = PdfEditSession.Open(original).Session!;
        // Append mode is already chosen at open, from the signed file itself, before any edit.
        Assert.True(session.SavesByAppending);

        session.Rotate([0], 90);
        // Index 1 is the second page, object 8; with the first page rotated, one page of rotation
        // 90 must remain.
        session.Remove([1]);
        session.SaveTo(path);

        byte[] saved = File.ReadAllBytes(path);
        // Every original byte is kept unchanged at the front of the saved file, so the edits are
        // only added after it.
        Assert.True(saved.AsSpan().StartsWith(original));
        var reopened = PdfEditSession.Open(saved).Session!;
        Assert.Equal(1, reopened.PageCount);
        Assert.Equal(90, reopened.Pages[0].Rotation);
        Assert.True(PdfDocument.Load(saved).HasSignature);
    }

    [Fact]
    public void ASaveDoesNotWriteOverAFileChangedOrGoneSinceItWasOpened()
    {
        byte[] original = TestPdfs.Pages(1);
        string path = TempFile(original);
        // The fingerprint is taken while the file still holds the bytes the session opened.
        byte[] onDisk = FileFingerprint.OfFile(path);
        var session = PdfEditSession.Open(original).Session!;
        session.Rotate([0], 90);

        File.WriteAllBytes(path, TestPdfs.Pages(2));
        Assert.Throws<FileChangedOnDiskException>(() => session.SaveTo(path, expectedOnDisk: onDisk));
        // The refused save left the newer two-page file in place.
        Assert.Equal(TestPdfs.Pages(2), File.ReadAllBytes(path));

        File.Delete(path);
        Assert.Throws<FileMissingOnDiskException>(() => session.SaveTo(path, expectedOnDisk: onDisk));
        // Nor does a refused save recreate the deleted file.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void AFileIsKnownUnderAnotherPathButNotAnotherFileWithTheSameBytes()
    {
        string path = TempFile([1]);
        string link = path + ".link";
        File.CreateSymbolicLink(link, path);
        // A second TempFile call makes its own folder, so the same name and the same single byte
        // sit at a different path.
        string other = TempFile([1]);

        Assert.True(FileIdentity.Same(link, path));
        Assert.False(FileIdentity.Same(other, path));
    }

    private static string TempFile(byte[] bytes)
    {
        // A fresh subdirectory per call keeps the fixed name file.pdf from colliding between
        // calls.
        string folder = Directory.CreateTempSubdirectory("keen-save-").FullName;
        string path = Path.Combine(folder, "file.pdf");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>The objects numbered from 1, indexed by an uncompressed cross-reference stream.</summary>
    private static byte[] WithXrefStream(IReadOnlyList<string> objects)
    {
        var pdf = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        // The xref stream is itself object objects.Count + 1 and needs its own row; with the nine
        // objects of Signed it is object 10, with /Size 11.
        int self = objects.Count + 1;
        // This offset serves both as the stream's own row and, read back as offsets[^1], as the
        // startxref value.
        offsets.Add(pdf.Length);
        // Each row is seven bytes wide, matching /W [1 4 2]; this first row is the one for object
        // 0.
        var rows = new StringBuilder("\0\0\0\0\0\u00FF\u00FF");
        foreach (int offset in offsets)
        {
            // A row is a type byte of 1, the offset in four big-endian bytes and a zero generation
            // in two; offset 300 becomes 01 00 00 01 2C 00 00.
            rows.Append('\u0001').Append((char)(offset >> 24)).Append((char)((offset >> 16) & 255))
                .Append((char)((offset >> 8) & 255)).Append((char)(offset & 255)).Append("\0\0");
        }

        pdf.Append($"{self} 0 obj\n<< /Type /XRef /Size {self + 1} /W [1 4 2] /Root 1 0 R /Length {rows.Length} >>\nstream\n")
            .Append(rows).Append($"\nendstream\nendobj\nstartxref\n{offsets[^1]}\n%%EOF\n");
        // Latin1 writes each char as one byte, so StringBuilder lengths equal byte offsets and the
        // row chars 0–255 land as raw bytes.
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }
}
