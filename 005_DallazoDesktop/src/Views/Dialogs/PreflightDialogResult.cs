namespace Dallazo.Desktop.Views.Dialogs;

/// <summary>
/// The user's answer to the launch pre-flight dialog.
/// </summary>
public enum PreflightDialogResult
{
    Cancel,
    Launch,
}
