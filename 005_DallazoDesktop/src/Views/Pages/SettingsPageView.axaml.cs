using Avalonia.Controls;

namespace Dallazo.Desktop.Views.Pages;

/// <summary>
/// The Settings page (SettingsPageViewModel): each control edits one setting, saved at once.
/// </summary>
public partial class SettingsPageView : UserControl
{
    public SettingsPageView()
    {
        InitializeComponent();
    }
}
