using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CalraRix.Pdf.Viewer;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// What every tab's view is shown with: one object shared by all the views of a window, so a
/// change made in one tab is what the next document opens with. The window saves the persisted
/// ones as they change (<see cref="PropertyChanged"/>).
/// </summary>
public sealed class PdfViewSettings : INotifyPropertyChanged
{
    private PointerTool _tool = PointerTool.Select;
    private bool _highlightFields;
    private MarkColour _highlightColour = MarkColours.Highlights[0];
    private MarkColour _lineColour = MarkColours.Lines[0];
    private string _noteAuthor = "";
    private bool _checkSavesPageByPage = true;
    private StartZoom _startZoom = StartZoom.PageWidth;
    private PageSpread _startSpread = PageSpread.One;
    private bool _railShown = true;
    private double _railWidth = 200;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The pointer tool over the page.</summary>
    public PointerTool Tool { get => _tool; set => Set(ref _tool, value); }

    /// <summary>Whether links, buttons and form fields are shown as boxes.</summary>
    public bool HighlightFields { get => _highlightFields; set => Set(ref _highlightFields, value); }

    /// <summary>The swatch new highlights take.</summary>
    public MarkColour HighlightColour { get => _highlightColour; set => Set(ref _highlightColour, value); }

    /// <summary>The swatch new underlines and strike-outs take.</summary>
    public MarkColour LineColour { get => _lineColour; set => Set(ref _lineColour, value); }

    /// <summary>The name stamped on notes; "" when none is set, never null.</summary>
    public string NoteAuthor { get => _noteAuthor; set => Set(ref _noteAuthor, value ?? ""); }

    /// <summary>Whether every save is checked page by page against what was on screen.</summary>
    public bool CheckSavesPageByPage { get => _checkSavesPageByPage; set => Set(ref _checkSavesPageByPage, value); }

    /// <summary>What a newly opened document fits itself to.</summary>
    public StartZoom StartZoom { get => _startZoom; set => Set(ref _startZoom, value); }

    /// <summary>The spread a newly opened document starts with.</summary>
    public PageSpread StartSpread { get => _startSpread; set => Set(ref _startSpread, value); }

    /// <summary>Whether the side panel is shown; kept for this run only.</summary>
    public bool RailShown { get => _railShown; set => Set(ref _railShown, value); }

    /// <summary>The side panel's width in pixels; kept for this run only.</summary>
    public double RailWidth { get => _railWidth; set => Set(ref _railWidth, value); }

    /// <summary>Where a file was left off, or null when it was never read here.</summary>
    public Func<string, ReadingView?> PlaceOf { get; set; } = _ => null;

    /// <summary>Keeps where a file (null: none) is being left off.</summary>
    public Action<string?, ReadingView> RememberPlace { get; set; } = (_, _) => { };

    /// <summary>Sets a backing field and raises PropertyChanged only when the value changed.</summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
