/*
 * Gives the per-project footer its bindable surface as Avalonia styled properties that the hosting
 * page sets. Two flags mark History or Overview as the current page, and five command properties
 * carry the navigation actions. Each CLR property only reads or writes its styled property, so
 * values set by bindings, styles or code all end up in the same place.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;

namespace Dallazo.Desktop.Views.Shell;

/// <summary>
/// Footer of the per-project pages: Monitoring, Overview, History, Comparison and the project's
/// settings. The page a footer sits on marks its own entry active and leaves its command unset.
/// </summary>
public partial class ProjectFooterNav : UserControl
{
    /// <summary>
    /// Registered without a default, so the flag is false until a page sets it; only History and
    /// Overview have an active flag here.
    /// </summary>
    public static readonly StyledProperty<bool> IsHistoryActiveProperty =
        AvaloniaProperty.Register<ProjectFooterNav, bool>(nameof(IsHistoryActive));

    public static readonly StyledProperty<bool> IsOverviewActiveProperty =
        AvaloniaProperty.Register<ProjectFooterNav, bool>(nameof(IsOverviewActive));

    /// <summary>
    /// Command properties default to null, and a page leaves its own entry's command unset.
    /// </summary>
    public static readonly StyledProperty<ICommand?> GoToMonitoringCommandProperty =
        AvaloniaProperty.Register<ProjectFooterNav, ICommand?>(nameof(GoToMonitoringCommand));

    public static readonly StyledProperty<ICommand?> GoToOverviewCommandProperty =
        AvaloniaProperty.Register<ProjectFooterNav, ICommand?>(nameof(GoToOverviewCommand));

    public static readonly StyledProperty<ICommand?> GoToHistoryCommandProperty =
        AvaloniaProperty.Register<ProjectFooterNav, ICommand?>(nameof(GoToHistoryCommand));

    public static readonly StyledProperty<ICommand?> GoToComparisonCommandProperty =
        AvaloniaProperty.Register<ProjectFooterNav, ICommand?>(nameof(GoToComparisonCommand));

    public static readonly StyledProperty<ICommand?> OpenSettingsCommandProperty =
        AvaloniaProperty.Register<ProjectFooterNav, ICommand?>(nameof(OpenSettingsCommand));

    public ProjectFooterNav()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The getter and setter go through GetValue and SetValue, so a value set here is the same one
    /// that bindings and styles read.
    /// </summary>
    public bool IsHistoryActive
    {
        get => GetValue(IsHistoryActiveProperty);
        set => SetValue(IsHistoryActiveProperty, value);
    }

    public bool IsOverviewActive
    {
        get => GetValue(IsOverviewActiveProperty);
        set => SetValue(IsOverviewActiveProperty, value);
    }

    public ICommand? GoToMonitoringCommand
    {
        get => GetValue(GoToMonitoringCommandProperty);
        set => SetValue(GoToMonitoringCommandProperty, value);
    }

    public ICommand? GoToOverviewCommand
    {
        get => GetValue(GoToOverviewCommandProperty);
        set => SetValue(GoToOverviewCommandProperty, value);
    }

    public ICommand? GoToHistoryCommand
    {
        get => GetValue(GoToHistoryCommandProperty);
        set => SetValue(GoToHistoryCommandProperty, value);
    }

    public ICommand? GoToComparisonCommand
    {
        get => GetValue(GoToComparisonCommandProperty);
        set => SetValue(GoToComparisonCommandProperty, value);
    }

    public ICommand? OpenSettingsCommand
    {
        get => GetValue(OpenSettingsCommandProperty);
        set => SetValue(OpenSettingsCommandProperty, value);
    }
}
