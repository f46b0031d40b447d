using Avalonia.Controls;

namespace CalraRix.Keen.Desktop;

public partial class PdfView : UserControl
{
    /// <summary>
    /// InitializeComponent loads PdfView.axaml; bindings resolve against the DataContext set by the
    /// parent.
    /// </summary>
    public PdfView() => InitializeComponent();
}
