/*
 * Defines a user control that exposes four styled properties, each paired with a CLR wrapper that
 * reads and writes the value through GetValue and SetValue, so XAML, bindings and styles can set
 * them. It also defines a static class of fixed numeric series that do not change at run time.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;

namespace Dallazo.Desktop.Controls;

/// <summary>
/// Shows a blurred copy of <see cref="SampleContent"/> behind a card with a
/// lock icon, a headline, a description and an upgrade button. Pass
/// <see cref="UpgradeCommand"/> to drive the button.
/// </summary>
public partial class ProLockedCard : UserControl
{
    /// <summary>
    /// Headline and Description register an empty-string default, so their getters return a
    /// non-null string even before anything assigns them.
    /// </summary>
    public static readonly StyledProperty<string> HeadlineProperty =
        AvaloniaProperty.Register<ProLockedCard, string>(nameof(Headline), string.Empty);

    public static readonly StyledProperty<string> DescriptionProperty =
        AvaloniaProperty.Register<ProLockedCard, string>(nameof(Description), string.Empty);

    /// <summary>
    /// SampleContent and UpgradeCommand register no default, so both read as null until a value is
    /// assigned.
    /// </summary>
    public static readonly StyledProperty<object?> SampleContentProperty =
        AvaloniaProperty.Register<ProLockedCard, object?>(nameof(SampleContent));

    public static readonly StyledProperty<ICommand?> UpgradeCommandProperty =
        AvaloniaProperty.Register<ProLockedCard, ICommand?>(nameof(UpgradeCommand));

    /// <summary>
    /// The wrapper holds no field of its own, so a value that a binding or style sets through the
    /// property system is the same value the getter returns.
    /// </summary>
    public string Headline
    {
        get => GetValue(HeadlineProperty);
        set => SetValue(HeadlineProperty, value);
    }

    public string Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public object? SampleContent
    {
        get => GetValue(SampleContentProperty);
        set => SetValue(SampleContentProperty, value);
    }

    public ICommand? UpgradeCommand
    {
        get => GetValue(UpgradeCommandProperty);
        set => SetValue(UpgradeCommandProperty, value);
    }

    public ProLockedCard()
    {
        // Builds the control tree from the matching .axaml markup.
        InitializeComponent();
    }
}

/// <summary>
/// Fixed sample series for the charts shown behind a locked card.
/// </summary>
public static class SampleTrendData
{
    /// <summary>
    /// Each of the four series holds 20 points, so they line up index for index. Their scales
    /// differ widely: tens here, about 1e9 for Memory, about 1e6 for Network and under 3 for Cores.
    /// </summary>
    public static IReadOnlyList<double> Cpu { get; } =
        new[] { 22d, 24, 28, 35, 41, 38, 33, 29, 31, 36, 40, 42, 38, 34, 30, 27, 25, 28, 32, 36 };

    public static IReadOnlyList<double> Memory { get; } =
        new[] { 0.38e9, 0.39e9, 0.405e9, 0.42e9, 0.435e9, 0.43e9, 0.415e9, 0.4e9, 0.395e9, 0.41e9, 0.425e9, 0.44e9,
                0.455e9, 0.445e9, 0.43e9, 0.42e9, 0.41e9, 0.415e9, 0.425e9, 0.44e9 };

    public static IReadOnlyList<double> Network { get; } =
        new[] { 0.5e6, 0.8e6, 1.2e6, 1.8e6, 2.4e6, 2.1e6, 1.6e6, 1.1e6, 0.7e6, 0.9e6, 1.4e6, 1.9e6, 2.3e6, 2.0e6, 1.5e6, 1.0e6,
                0.6e6, 0.8e6, 1.3e6, 1.7e6 };

    public static IReadOnlyList<double> Cores { get; } =
        new[] { 0.4, 0.6, 0.9, 1.3, 1.7, 1.9, 2.1, 1.8, 1.4, 1.0, 0.8, 1.1, 1.5, 1.9, 2.0, 1.7, 1.3, 0.9, 1.1, 1.4 };
}
