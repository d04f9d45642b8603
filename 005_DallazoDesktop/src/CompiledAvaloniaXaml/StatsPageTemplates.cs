using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Dallazo.Desktop.Controls;
using Dallazo.Desktop.ViewModels;
using Icon = Projektanker.Icons.Avalonia.Icon;

namespace CompiledAvaloniaXaml;

// The item panels and item templates of the Stats page's lists (StatsPageView). The page styles
// (record-row, gam-card, gam-icon, cat-header-icon, cat-title, ...) reach them as descendants.

/// <summary>Items panel of the personal records: one row per project, stacked.</summary>
internal static class RecordItemsPanel
{
    public static object Build(IServiceProvider serviceProvider) => new StackPanel { Spacing = 10 };
}

/// <summary>One personal-record row (<see cref="ProjectRecordViewModel"/>).</summary>
internal static class ProjectRecordTemplate
{
    public static object Build(IServiceProvider serviceProvider)
    {
        var name = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        name.Bind(TextBlock.TextProperty, new Binding(nameof(ProjectRecordViewModel.ProjectName)));

        var figures = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        Grid.SetColumn(figures, 1);
        foreach (var (labelKey, path) in new[]
                 {
                     ("Stats_BestPeakCpu", nameof(ProjectRecordViewModel.BestPeakCpu)),
                     ("Stats_BestAvgMemory", nameof(ProjectRecordViewModel.BestAvgMemory)),
                 })
        {
            var label = new TextBlock { Classes = { "stat-label" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 0, 0) };
            label.Bind(TextBlock.TextProperty, new DynamicResourceExtension(labelKey));
            var value = new TextBlock { Classes = { "record-value" } };
            value.Bind(TextBlock.TextProperty, new Binding(path));
            figures.Children.Add(label);
            figures.Children.Add(value);
        }

        return new Border
        {
            Classes = { "record-row" },
            Child = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { name, figures } },
        };
    }
}

/// <summary>Items panel of the streak chain: the days side by side, centred.</summary>
internal static class StreakItemsPanel
{
    public static object Build(IServiceProvider serviceProvider) => new CenteredWrapPanel();
}

/// <summary>One day of the streak chain (<see cref="StreakDayCellViewModel"/>).</summary>
internal static class StreakDayTemplate
{
    public static object Build(IServiceProvider serviceProvider)
    {
        var cell = new StreakChainView { Margin = new Thickness(5), VerticalAlignment = VerticalAlignment.Center };
        cell.Bind(StreakChainView.PlayAnimationProperty, new Binding(nameof(StreakDayCellViewModel.PlayAnimation)));
        return cell;
    }
}

/// <summary>Items panel of the achievement board: one category after another.</summary>
internal static class AchievementItemsPanel
{
    public static object Build(IServiceProvider serviceProvider) => new StackPanel { Spacing = 26 };
}

/// <summary>
/// One achievement category (<see cref="AchievementGroupViewModel"/>): its header and its cards.
/// A card that unlocked since the last refresh plays a <see cref="ConfettiBurst"/>.
/// </summary>
internal static class AchievementGroupTemplate
{
    public static object Build(IServiceProvider serviceProvider)
    {
        var icon = new Icon { FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        icon.Bind(Icon.ValueProperty, new Binding(nameof(AchievementGroupViewModel.Icon)));
        icon.Bind(TemplatedControl.ForegroundProperty, new Binding(nameof(AchievementGroupViewModel.Brush)));
        var iconBox = new Border { Classes = { "cat-header-icon" }, Child = icon };
        iconBox.Bind(Border.BackgroundProperty, new Binding(nameof(AchievementGroupViewModel.SoftBrush)));
        var title = new TextBlock { Classes = { "cat-title" } };
        title.Bind(TextBlock.TextProperty, new Binding(nameof(AchievementGroupViewModel.Title)));
        title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"));

        var cards = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<AchievementCardViewModel>((_, _) => Card()),
        };
        cards.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(AchievementGroupViewModel.Achievements)));

        return new StackPanel
        {
            Spacing = 14,
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { iconBox, title } },
                cards,
            },
        };
    }

    private static readonly IBrush LockedIconBrush = new SolidColorBrush(Color.Parse("#9CA3AF"));

    private static Control Card()
    {
        var icon = new Icon { FontSize = 20, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        icon.Bind(Icon.ValueProperty, new Binding(nameof(AchievementCardViewModel.IsUnlocked))
        {
            Converter = new Avalonia.Data.Converters.FuncValueConverter<bool, string>(u => u ? "fa-solid fa-trophy" : "fa-solid fa-lock"),
        });
        // White on the gold badge once unlocked; a mid grey, legible on both themes, while locked.
        icon.Bind(TemplatedControl.ForegroundProperty, new Binding(nameof(AchievementCardViewModel.IsUnlocked))
        {
            Converter = new Avalonia.Data.Converters.FuncValueConverter<bool, IBrush>(u => u ? Brushes.White : LockedIconBrush),
        });
        var badge = new Border { Classes = { "gam-icon" }, Child = icon };
        badge.BindClass("unlocked", new Binding(nameof(AchievementCardViewModel.IsUnlocked)), null!);

        var title = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        title.Bind(TextBlock.TextProperty, new Binding(nameof(AchievementCardViewModel.Title)));
        var bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 6, MinHeight = 6, MinWidth = 0 };
        bar.Bind(RangeBase.ValueProperty, new Binding(nameof(AchievementCardViewModel.ProgressPercent)));
        var progress = new TextBlock { Classes = { "muted" }, FontSize = 11 };
        progress.Bind(TextBlock.TextProperty, new Binding(nameof(AchievementCardViewModel.ProgressText)));

        var text = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center, Children = { title, bar, progress } };
        Grid.SetColumn(text, 1);

        var confetti = new ConfettiBurst();
        Grid.SetColumnSpan(confetti, 2);
        confetti.Bind(ConfettiBurst.BurstProperty, new Binding(nameof(AchievementCardViewModel.JustUnlocked)));

        var card = new Border
        {
            Classes = { "gam-card" },
            Width = 260,
            Margin = new Thickness(0, 0, 14, 14),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 14,
                Children = { badge, text, confetti },
            },
        };
        card.BindClass("unlocked", new Binding(nameof(AchievementCardViewModel.IsUnlocked)), null!);
        card.BindClass("locked", new Binding(nameof(AchievementCardViewModel.IsLocked)), null!);
        return card;
    }
}
