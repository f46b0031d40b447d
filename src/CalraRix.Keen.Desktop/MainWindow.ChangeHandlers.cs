/*
 * Forwards window and menu events to the class's refresh methods; none of these handlers keeps
 * state or needs a call order.
 */
using System;
using System.Collections.Specialized;
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Serilog;
using CalraRix.Pdf.Core;
using CalraRix.Pdf.Rendering;
using CalraRix.Pdf.Viewer;

namespace CalraRix.Keen.Desktop;

public partial class MainWindow : Window
{
    // How long the query must rest before we suggest.
    private static readonly TimeSpan SuggestAfterTyping = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Every collection change, whether add, remove, move or reset, recounts tabs; the event
    /// details are ignored.
    /// </summary>
    private void OnTabsChanged(object? s, NotifyCollectionChangedEventArgs e) => ShowTabCount();

    private void OnWindowSizeChanged(object? sender, SizeChangedEventArgs e) =>
        ApplyToolbarLayout();

    /// <summary>
    /// Both menus are rebuilt on each opening, so their items match the state at that moment.
    /// </summary>
    private void OnOpenMenuOpened(object? sender, EventArgs e) => RebuildOpenMenu();
    private void OnSignMenuOpened(object? sender, EventArgs e) => RebuildSignMenu();
}
