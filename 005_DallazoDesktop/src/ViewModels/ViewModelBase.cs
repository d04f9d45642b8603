using CommunityToolkit.Mvvm.ComponentModel;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// Base of every page view model. <see cref="IsBusy"/> is on while a load runs; each load claims a
/// generation with <see cref="BeginLoad"/> and releases it with <see cref="EndLoad"/>, so only the
/// latest load clears the flag and an older, superseded one leaves it alone.
/// </summary>
public abstract partial class ViewModelBase : ObservableObject
{
    private int _loadGeneration;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>Marks the view model busy and returns this load's generation.</summary>
    protected int BeginLoad()
    {
        IsBusy = true;
        return ++_loadGeneration;
    }

    /// <summary>Clears <see cref="IsBusy"/> when <paramref name="generation"/> is still the latest load.</summary>
    protected void EndLoad(int generation)
    {
        if (generation == _loadGeneration)
            IsBusy = false;
    }
}
