using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalraRix.Keen.Desktop;

/// <summary>One open document, for the tab strip.</summary>
public sealed class DocumentTab : INotifyPropertyChanged
{
    private bool _isDirty;
    private bool _isCurrent;
    private string _title = string.Empty;
    private string _tip = string.Empty;

    /// <summary>
    /// Refresh runs here so the tab has its name, tip and dirty mark before any binding reads it.
    /// </summary>
    public DocumentTab(PdfView view)
    {
        View = view;
        Refresh();
    }

    public PdfView View { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The file name, or "Untitled".</summary>
    public string Title
    {
        get => _title;
        private set => Set(ref _title, value);
    }

    /// <summary>The full path, for the tooltip.</summary>
    public string Tip
    {
        get => _tip;
        private set => Set(ref _tip, value);
    }

    /// <summary>Unsaved changes, shown as a mark on the tab.</summary>
    public bool IsDirty
    {
        get => _isDirty;
        private set => Set(ref _isDirty, value);
    }

    /// <summary>This is the tab whose document the window is showing.</summary>
    public bool IsCurrent
    {
        get => _isCurrent;
        // Settable from outside, unlike the others, which come only from the view through Refresh.
        set => Set(ref _isCurrent, value);
    }

    /// <summary>Re-reads the document's name, path and dirty flag from the view.</summary>
    public void Refresh()
    {
        Title = View.DisplayName ?? "Untitled";
        // An unsaved document has no path, so the tip falls back to the title, for example
        // "Untitled, not saved yet".
        Tip = View.FilePath ?? $"{Title}, not saved yet";
        IsDirty = View.IsDirty;
    }

    /// <summary>Sets a backing field and raises PropertyChanged when the value changed.</summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise nothing, so calling Refresh repeatedly only notifies what actually
        // changed.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        // CallerMemberName supplies the property name, so each setter notifies under its own name.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
