using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// The confirmation dialog: a plain confirm, a confirm with one checkbox option, or (with
/// <c>infoOnly</c>) an error/information message with a single close button. The dialog closes
/// with <c>true</c> on confirm and <c>false</c> on cancel.
/// </summary>
public sealed partial class ConfirmDialogViewModel : ViewModelBase
{
    public ConfirmDialogViewModel(
        string title,
        string message,
        string confirmLabel,
        string cancelLabel,
        bool destructive,
        string? optionLabel = null,
        bool optionDefault = false,
        bool infoOnly = false)
    {
        Title = title;
        Message = message;
        ConfirmLabel = confirmLabel;
        CancelLabel = cancelLabel;
        IsDestructive = destructive;
        OptionLabel = optionLabel ?? string.Empty;
        IsInfoOnly = infoOnly;
        _isOptionChecked = optionDefault;
    }

    public string Title { get; }

    public string Message { get; }

    public string ConfirmLabel { get; }

    public string CancelLabel { get; }

    /// <summary>The confirm button is drawn as a danger button.</summary>
    public bool IsDestructive { get; }

    public bool IsNotDestructive => !IsDestructive;

    public string OptionLabel { get; }

    /// <summary>The checkbox shows only when an option label was given.</summary>
    public bool HasOption => !string.IsNullOrEmpty(OptionLabel);

    /// <summary>An information-only dialog has no cancel button.</summary>
    public bool IsInfoOnly { get; }

    public bool ShowCancel => !IsInfoOnly;

    [ObservableProperty]
    private bool _isOptionChecked;

    /// <summary>Raised with the dialog's result: true confirmed, false cancelled.</summary>
    public event EventHandler<bool?>? CloseRequested;

    [RelayCommand]
    private void Confirm() => CloseRequested?.Invoke(this, true);

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);
}
