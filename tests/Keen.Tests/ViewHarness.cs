using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CalraRix.Keen.Desktop;
using CalraRix.Pdf.Viewer;

namespace Keen.Tests;

/// <summary>A document view in a headless window, opened from a file as the window opens one, and pointed at.</summary>
internal static class ViewHarness
{
    public static async Task<(Window Window, PdfView View, string Path)> Shown(byte[] pdf, string author = "")
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("keen-view-").FullName, "doc.pdf");
        File.WriteAllBytes(path, pdf);
        var view = new PdfView(new PdfViewSettings { StartSpread = PageSpread.One, NoteAuthor = author });
        var window = new Window { Content = view, Width = 900, Height = 700 };
        window.Show();
        Assert.True(view.ShowPrepared((await view.PrepareFile(path))!));
        Settle();
        return (window, view, path);
    }

    public static void Settle()
    {
        for (var i = 0; i < 3; i++)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }
    }

    /// <summary>
    /// Where a point given in PDF points on a page lies in the window, through the page's shown image (once the helper
    /// has drawn it: until then the image has no size and the page takes no clicks).
    /// </summary>
    public static async Task<Point> At(Window window, PdfView view, int page, double x, double y)
    {
        var list = view.FindControl<ListBox>("PagesList")!;
        for (var tries = 0; ; tries++)
        {
            var image = list.ContainerFromIndex(page)?.GetVisualDescendants().OfType<Image>().First();
            if (image is { Bounds.Height: > 0 } || tries == 200)
            {
                var size = image!.Bounds.Size;
                return image.TranslatePoint(new Point(x / 612 * size.Width, (792 - y) / 792 * size.Height), window)!.Value;
            }
            await Task.Delay(25);
            Settle();
        }
    }

    public static bool Key(PdfView view, Key key, KeyModifiers modifiers = KeyModifiers.None) =>
        view.HandleKey(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = modifiers });
}
