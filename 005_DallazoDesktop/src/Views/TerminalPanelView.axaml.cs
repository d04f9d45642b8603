/*
 * Keeps the output list scrolled to its newest line. When the data context changes, the
 * CollectionChanged handler moves from the previous view model's Lines to the new one; each later
 * change posts a scroll to the last item.
 */
using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Threading;
using Dallazo.Desktop.ViewModels;

namespace Dallazo.Desktop.Views;

/// <summary>
/// A session's output lines; the list follows the newest line.
/// </summary>
public partial class TerminalPanelView : UserControl
{
    private TerminalPanelViewModel? _bound;

    public TerminalPanelView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Unsubscribing first stops a replaced view model from still scrolling this view.
            if (_bound is not null) _bound.Lines.CollectionChanged -= OnLinesChanged;
            _bound = DataContext as TerminalPanelViewModel;
            if (_bound is not null) _bound.Lines.CollectionChanged += OnLinesChanged;
            ScrollToEnd();
        };
    }

    private void OnLinesChanged(object? sender, NotifyCollectionChangedEventArgs e) => ScrollToEnd();

    /// <summary>
    /// Posted at Background priority so it runs after the list has taken in the change; with no
    /// lines, no scroll is attempted.
    /// </summary>
    private void ScrollToEnd() => Dispatcher.UIThread.Post(() =>
    {
        if (_bound is { Lines.Count: > 0 } vm) LineList.ScrollIntoView(vm.Lines.Count - 1);
    }, DispatcherPriority.Background);
}
