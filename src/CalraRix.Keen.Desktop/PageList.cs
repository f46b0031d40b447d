using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using CalraRix.Pdf.Viewer;

namespace CalraRix.Keen.Desktop;

/// <summary>
/// The pages (or thumbnails) a view shows, which can be swapped for another list of pages with one reset rather than an
/// item at a time.
/// </summary>
internal sealed class PageList : ObservableCollection<PageItemViewModel>
{
    /// <summary>
    /// Puts these pages in place of the ones held, telling the lists showing them once. False when they are the very
    /// same pages in the same order, and nothing changed.
    /// </summary>
    public bool ReplaceAll(IEnumerable<PageItemViewModel> pages)
    {
        var replacing = pages.ToList();
        if (replacing.SequenceEqual(Items, ReferenceEqualityComparer.Instance))
        {
            return false;
        }
        Items.Clear();
        foreach (var page in replacing)
        {
            Items.Add(page);
        }
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        return true;
    }
}
