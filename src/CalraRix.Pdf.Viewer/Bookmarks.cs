using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Media;
using CalraRix.Pdf.Core.Navigation;

namespace CalraRix.Pdf.Viewer;

/// <summary>
/// One row of the bookmarks panel.
/// </summary>
public sealed class BookmarkItem : INotifyPropertyChanged
{
    private bool _isExpanded;
    private bool _isMissing;

    /// <summary>
    /// Marks this bookmark as one whose target is missing; such a row is drawn
    /// paled out rather than hidden.
    /// </summary>
    public bool IsMissing
    {
        get => _isMissing;
        set
        {
            // Equal values return early so no change is reported.
            if (_isMissing == value)
            {
                return;
            }
            _isMissing = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMissing)));
            // Opacity is derived from the missing flag, so it is re-announced whenever that flag
            // changes; without it the row would not repaint paler.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Opacity)));
        }
    }

    /// <summary>The row's opacity: paled out while the bookmark is missing.</summary>
    public double Opacity => _isMissing ? 0.45 : 1.0;

    /// <summary>
    /// Children are built first and recursively, each given the same saved-state map.
    /// </summary>
    private BookmarkItem(OutlineEntry entry, IReadOnlyDictionary<int, bool> wasExpanded)
    {
        ObjectNumber = entry.ObjectNumber;
        // An empty title becomes "(untitled)" so the row is never blank.
        Title        = entry.Title.Length == 0 ? "(untitled)" : entry.Title;
        Target       = entry.Target;
        // The file only flags bold; weight 600 is how it is shown.
        Weight       = entry.Bold ? FontWeight.SemiBold : FontWeight.Normal;
        Style        = entry.Italic ? FontStyle.Italic : FontStyle.Normal;
        Children     = entry.Children.Select(child => new BookmarkItem(child, wasExpanded)).ToList();
        // Only a node with children can be expanded. A saved state for this object number wins
        // over the file's StartsOpen, so a rebuilt tree keeps what the user opened or closed. A
        // null dictionary falls back to StartsOpen.
        _isExpanded  = Children.Count > 0
            && (wasExpanded != null && wasExpanded.TryGetValue(ObjectNumber, out bool open)
                ? open
                : entry.StartsOpen);
    }

    /// <summary>Builds the tree shown on screen.</summary>
    public static IReadOnlyList<BookmarkItem> From(
        IReadOnlyList<OutlineEntry> outline,
        IReadOnlyDictionary<int, bool> wasExpanded = null)
        => outline.Select(entry => new BookmarkItem(entry, wasExpanded)).ToList();

    public int ObjectNumber { get; }
    public string Title { get; }
    public LinkTarget Target { get; }
    public FontWeight Weight { get; }
    public FontStyle Style { get; }
    public IReadOnlyList<BookmarkItem> Children { get; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // No notification when the value is unchanged.
            if (_isExpanded == value)
            {
                return;
            }
            _isExpanded = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
        }
    }

    /// <summary>This item and every descendant, for walking the tree.</summary>
    public IEnumerable<BookmarkItem> AndDescendants()
        => new[] { this }.Concat(Children.SelectMany(child => child.AndDescendants()));

    public event PropertyChangedEventHandler PropertyChanged;
}

/// <summary>
/// Where a drop would land: the index of the gap and the caret drawn there.
/// </summary>
public readonly record struct DropTarget(int Gap, Avalonia.Rect Caret)
{
    /// <summary>True when there is a gap to drop into.</summary>
    public bool Exists => Gap >= 0;
}
