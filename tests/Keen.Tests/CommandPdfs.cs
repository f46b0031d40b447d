using CalraRix.Keen.Desktop;
using CalraRix.Pdf.Core.Tests;
using System.Runtime.CompilerServices;

namespace Keen.Tests;

/// <summary>Small PDFs for the print, properties, combining and export tests.</summary>
internal static class CommandPdfs
{
    /// <summary>
    /// <paramref name="pages"/> pages of <paramref name="width"/> × <paramref name="height"/> points, each showing
    /// "Page N"; with an Info dictionary when <paramref name="info"/> is given (its entries, written as is).
    /// </summary>
    public static byte[] Pages(int pages, int width = 595, int height = 842, string? info = null)
    {
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, pages).Select(i => $"{4 + 2 * i} 0 R")) + $"] /Count {pages} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        for (var i = 0; i < pages; i++)
        {
            var text = $"BT /F1 24 Tf 20 20 Td (Page {i + 1}) Tj ET";
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + 2 * i} 0 R >>");
            objects.Add($"<< /Length {text.Length} >>\nstream\n{text}\nendstream");
        }

        if (info is not null)
        {
            objects.Add($"<< {info} >>");
        }

        return TestPdfs.Write(objects, trailerExtra: info is null ? "" : $"/Info {objects.Count} 0 R ");
    }

    /// <summary>
    /// One 300 × 400 page, AES-128, user password "secret", its permissions refusing assembly (made with
    /// <c>qpdf --encrypt secret owner 128 --use-aes=y --assemble=n</c>).
    /// </summary>
    public static byte[] Locked() =>
        File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(ThisFile())!, "Files", "locked-no-assembly.pdf"));

    private static string ThisFile([CallerFilePath] string path = "") => path;
}
