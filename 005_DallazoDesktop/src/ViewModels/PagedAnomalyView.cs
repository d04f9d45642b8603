using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// A page of a Monitor tab's spike list with its pager. It follows the source list: new rows
/// land on the first page (the list grows newest-first) and the page count follows the row count.
/// </summary>
public sealed partial class PagedAnomalyView : ObservableObject
{
    public const int PageSize = 5;

    private readonly ObservableCollection<AnomalyRowViewModel> _source;

    public PagedAnomalyView(ObservableCollection<AnomalyRowViewModel> source)
    {
        _source = source;
        _source.CollectionChanged += OnSourceChanged;
        Refresh();
    }

    /// <summary>The rows of the current page.</summary>
    public ObservableCollection<AnomalyRowViewModel> Items { get; } = new();

    [ObservableProperty] private int _pageIndex;

    public int PageCount => Math.Max(1, (_source.Count + PageSize - 1) / PageSize);

    public bool HasItems => _source.Count > 0;

    public bool HasMultiplePages => PageCount > 1;

    public string PageLabel => $"{PageIndex + 1} / {PageCount}";

    private bool CanGoPrevious() => PageIndex > 0;

    private bool CanGoNext() => PageIndex < PageCount - 1;

    [RelayCommand(CanExecute = nameof(CanGoPrevious))]
    private void Previous() => PageIndex--;

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void Next() => PageIndex++;

    partial void OnPageIndexChanged(int value) => Refresh();

    private void OnSourceChanged(object? sender, NotifyCollectionChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        // A shrinking list (reset on a new session) pulls the page back into range.
        if (PageIndex > PageCount - 1)
        {
            PageIndex = PageCount - 1;
            return;
        }

        var page = _source.Skip(PageIndex * PageSize).Take(PageSize).ToList();
        if (!page.SequenceEqual(Items))
        {
            Items.Clear();
            foreach (var row in page) Items.Add(row);
        }
        OnPropertyChanged(nameof(PageCount));
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(HasMultiplePages));
        OnPropertyChanged(nameof(PageLabel));
        PreviousCommand.NotifyCanExecuteChanged();
        NextCommand.NotifyCanExecuteChanged();
    }
}
