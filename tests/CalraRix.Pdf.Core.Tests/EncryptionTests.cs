using System.Text;
using CalraRix.Pdf.Core.Cos;
using CalraRix.Pdf.Core.Documents;
using CalraRix.Pdf.Core.Editing;
using CalraRix.Pdf.Core.Filters;

namespace CalraRix.Pdf.Core.Tests;

/// <summary>
/// Files protected by qpdf from a one-page PDF ("Page 1", /Info /Title "Secret title"), user password "user" and owner
/// password "owner": R2 and R3 RC4, R4 AES-128, R4 RC4 with cleartext metadata and no user password, R5, and R6 with
/// object streams.
/// </summary>
public class EncryptionTests
{
    /// <summary>
    /// Only files that need a password to open. The owner-only RC4 file opens without one, so the
    /// refusal and save tests leave it out.
    /// </summary>
    public static readonly TheoryData<string> UserProtected = new() { "r2.pdf", "r3.pdf", "r4-aes.pdf", "r5.pdf", "r6.pdf" };

    [Theory]
    [InlineData("r2.pdf", "user")]
    [InlineData("r2.pdf", "owner")]
    [InlineData("r3.pdf", "user")]
    [InlineData("r3.pdf", "owner")]
    [InlineData("r4-aes.pdf", "user")]
    [InlineData("r4-aes.pdf", "owner")]
    [InlineData("r4-rc4-owner-only.pdf", null)]
    [InlineData("r4-rc4-owner-only.pdf", "owner")]
    [InlineData("r5.pdf", "user")]
    [InlineData("r5.pdf", "owner")]
    [InlineData("r6.pdf", "user")]
    [InlineData("r6.pdf", "owner")]
    public void OpensWithTheUserOrOwnerPasswordAndReadsItsText(string file, string? password)
    {
        // r4-rc4-owner-only.pdf has no user password, so a null password opens it as well as
        // "owner" does.
        var document = PdfDocument.Load(Read(file), password);

        // A document that was decrypted reads as not encrypted; IsEncrypted stays true only when
        // no password worked.
        Assert.False(document.IsEncrypted);
        Assert.True(document.WasDecrypted);
        Assert.Contains("(Page 1) Tj", Text(document));
        Assert.Equal("Secret title", Title(document));
    }

    [Theory]
    [MemberData(nameof(UserProtected))]
    public void AWrongOrMissingPasswordIsRefused(string file)
    {
        byte[] pdf = Read(file);

        Assert.True(PdfDocument.Load(pdf, "wrong").IsEncrypted);
        Assert.True(PdfDocument.Load(pdf).IsEncrypted);
        Assert.Null(PdfEditSession.Open(pdf, "wrong").Session);
    }

    [Theory]
    [MemberData(nameof(UserProtected))]
    public void AnEditedSaveKeepsThePassword(string file)
    {
        var session = PdfEditSession.Open(Read(file), "user").Session!;
        session.Rotate([0], 90);
        // A fresh name per case, so theory cases running in parallel never share a file; the
        // finally block deletes it.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
        try
        {
            session.SaveTo(path);
            // Both the in-memory bytes and the written file must come out locked: each is refused
            // without the password, then opened with "user".
            foreach (byte[] saved in new[] { session.CurrentBytes(), File.ReadAllBytes(path) })
            {
                Assert.True(PdfDocument.Load(saved).IsEncrypted);
                Assert.Null(PdfEditSession.Open(saved).Session);

                var reopened = PdfEditSession.Open(saved, "user").Session!;
                Assert.True(reopened.SavesProtected);
                Assert.Equal(90, reopened.Pages[0].Rotation);
                var document = PdfDocument.Load(saved, "user");
                Assert.Contains("(Page 1) Tj", Text(document));
                Assert.Equal("Secret title", Title(document));
            }
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void PrintingGetsACopyThatOpensWithoutAPassword()
    {
        var session = PdfEditSession.Open(Read("r6.pdf"), "user").Session!;

        // The printing copy carries no encryption at all, so it loads with no password and
        // WasDecrypted stays false.
        var printed = PdfDocument.Load(session.UnprotectedBytesForPrinting());

        Assert.False(printed.WasDecrypted);
        Assert.False(printed.IsEncrypted);
        Assert.Contains("(Page 1) Tj", Text(printed));
    }

    private static byte[] Read(string file) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", file));

    /// <summary>Every stream of the document decoded, one after another.</summary>
    private static string Text(PdfDocument document) => string.Concat(document.Objects.Values
        .Select(o => o.Value).OfType<PdfStream>()
        .Select(s => Encoding.Latin1.GetString(StreamDecoder.Decode(s, DecodeBudget.Unlimited()))));

    private static string? Title(PdfDocument document) =>
        (document.Resolve(document.Trailer.Get(new PdfName("Info"))) as PdfDictionary)?.Get(new PdfName("Title")) is PdfString title
            ? Encoding.Latin1.GetString(title.Bytes)
            : null;
}
