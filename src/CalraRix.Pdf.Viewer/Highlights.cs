using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace CalraRix.Pdf.Viewer;

/// <summary>A rectangle drawn over a page: its fill and an optional outline.</summary>
public sealed record PageHighlight(double X, double Y, double Width, double Height, IBrush Fill, IBrush Stroke = null);

/// <summary>
/// Everything the view shows of a page: its rendering, its size, its thumbnail
/// and the rectangles drawn over it.
/// </summary>
public sealed class PageItemViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Along with Selection, SignatureLayer and FieldBoxes, these are separate layers drawn over
    /// the page; each collection reports its own changes.
    /// </summary>
    public ObservableCollection<PageHighlight> Highlights { get; } = [];

    /// <summary>This page's selection rectangles.</summary>
    public ObservableCollection<PageHighlight> Selection { get; } = [];
    public ObservableCollection<PageHighlight> SignatureLayer { get; } = [];

    public PageItemViewModel(int index, double pointWidth, double pointHeight)
    {
        _index = index;
        PointWidth = pointWidth;
        PointHeight = pointHeight;
    }

    /// <summary>This page's form field boxes.</summary>
    public ObservableCollection<PageHighlight> FieldBoxes { get; } = [];

    /// <summary>
    /// Zero-based. Changing it also reports a new <see cref="PageNumber"/>.
    /// </summary>
    public int Index
    {
        get => _index;
        set
        {
            // PageNumber is only re-announced when Index actually changed.
            if (Set(ref _index, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PageNumber)));
            }
        }
    }

    public int PageNumber => Index + 1;

    public override string ToString() => $"Page {PageNumber}";

    /// <summary>The page's object number.</summary>
    public int ObjectNumber { get; set; }

    /// <summary>Degrees the file turns the page through, 0/90/180/270.</summary>
    public int Rotation { get; set; }

    /// <summary>Which page object's content this is.</summary>
    public int Content { get; set; }

    /// <summary>Point-space size, upright - what the page appears to be.</summary>
    public double PointWidth { get; set; }
    /// <summary>
    /// The constructor sets PointWidth and PointHeight, but they raise no change notification.
    /// </summary>
    public double PointHeight { get; set; }

    public double DisplayWidth { get => _displayWidth; set => Set(ref _displayWidth, value); }
    public double DisplayHeight { get => _displayHeight; set => Set(ref _displayHeight, value); }

    /// <summary>
    /// Non-null when the page could not be drawn, holding the reason, which is
    /// shown where the page would be.
    /// </summary>
    public string DrawFailure { get => _drawFailure; set => Set(ref _drawFailure, value); }

    public Bitmap Image { get => _image; set => Set(ref _image, value); }

    public double ThumbWidth { get => _thumbWidth; set => Set(ref _thumbWidth, value); }
    public double ThumbHeight { get => _thumbHeight; set => Set(ref _thumbHeight, value); }
    public Bitmap Thumbnail { get => _thumbnail; set => Set(ref _thumbnail, value); }

    /// <summary>The page the current result lives on.</summary>
    public bool IsCurrent
    {
        get => _isCurrent;
        set => Set(ref _isCurrent, value);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Returns whether the value changed, so callers can raise dependent notifications. Equals
    /// compares by value, so equal doubles or the same bitmap raise nothing.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (Equals(field, value))
        {
            return false;
        }
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    private int _index;
    private double _displayWidth;
    private double _displayHeight;
    private string _drawFailure;
    private Bitmap _image;
    private double _thumbWidth;
    private double _thumbHeight;
    private Bitmap _thumbnail;
    private bool _isCurrent;
}
