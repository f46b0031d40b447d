/*
 * Loads this window's XAML markup, passing the caller's source file path.
 */
using System.Runtime.CompilerServices;
using Avalonia.Markup.Xaml;

namespace CalraRix.Keen.Desktop;

public partial class MainWindow
{
    private void InitializeComponent([CallerFilePath] string? sourceFilePath = null)
    {
        AvaloniaXamlLoader.Load(this, sourceFilePath);
    }
}
