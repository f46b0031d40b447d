using Avalonia.Controls;

namespace CalraRix.Keen.Desktop;

public partial class PdfView : UserControl
{
    /// <summary>
    /// A view with settings of its own, as they start out; the layout is built in code by InitializeComponent.
    /// </summary>
    public PdfView() : this(new PdfViewSettings())
    {
    }
}
