/*
 * Declares a reusable page header control whose text, commands and optional content slots are
 * exposed as Avalonia styled properties, so a page can set or bind them in markup. Each CLR
 * property only forwards to GetValue or SetValue on its registered property, so values from
 * bindings, styles and code all live in the same property store; the class keeps no fields of its
 * own.
 */
using Avalonia;
using Avalonia.Controls;
using System.Windows.Input;

namespace Dallazo.Desktop.Controls;

/// <summary>
/// 项目页统一头部：返回 + 标题 + 副标题 + 附加内容 + 停止按钮（无边框）。
/// 布局见同目录的 ProjectPageHeader.axaml。
/// </summary>
public partial class ProjectPageHeader : UserControl
{
    /// <summary>
    /// Defaults to an empty string rather than null, so an unset title yields empty text.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<ProjectPageHeader, string>(nameof(Title), string.Empty);

    public static readonly StyledProperty<string> SubtitleProperty =
        AvaloniaProperty.Register<ProjectPageHeader, string>(nameof(Subtitle), string.Empty);

    /// <summary>
    /// When a page never sets this label, it falls back to "Dashboard".
    /// </summary>
    public static readonly StyledProperty<string> BackLabelProperty =
        AvaloniaProperty.Register<ProjectPageHeader, string>(nameof(BackLabel), "Dashboard");

    /// <summary>
    /// Both command properties are nullable and have no default, so an unset command is simply
    /// null.
    /// </summary>
    public static readonly StyledProperty<ICommand?> BackCommandProperty =
        AvaloniaProperty.Register<ProjectPageHeader, ICommand?>(nameof(BackCommand));

    public static readonly StyledProperty<ICommand?> StopCommandProperty =
        AvaloniaProperty.Register<ProjectPageHeader, ICommand?>(nameof(StopCommand));

    /// <summary>
    /// Registered without a default, so it starts as false.
    /// </summary>
    public static readonly StyledProperty<bool> IsRunningProperty =
        AvaloniaProperty.Register<ProjectPageHeader, bool>(nameof(IsRunning));

    /// <summary>
    /// Registered with true, so the stop button is on by default and a page must set false to turn
    /// it off.
    /// </summary>
    public static readonly StyledProperty<bool> ShowStopButtonProperty =
        AvaloniaProperty.Register<ProjectPageHeader, bool>(nameof(ShowStopButton), true);

    // 标题右侧附加内容。
    public static readonly StyledProperty<object?> TitleAccessoryProperty =
        AvaloniaProperty.Register<ProjectPageHeader, object?>(nameof(TitleAccessory));

    // 标题下方的附加内容；为 null 时隐藏。
    public static readonly StyledProperty<object?> SubtitleContentProperty =
        AvaloniaProperty.Register<ProjectPageHeader, object?>(nameof(SubtitleContent));

    // 右侧附加内容：与 StopButton 相邻。
    public static readonly StyledProperty<object?> RightAccessoryProperty =
        AvaloniaProperty.Register<ProjectPageHeader, object?>(nameof(RightAccessory));

    public ProjectPageHeader()
    {
        // Loads the markup-defined layout; it has to run in the constructor before any part of
        // that layout is used.
        InitializeComponent();
    }

    /// <summary>
    /// Keep these wrappers free of extra logic: bindings and styles write through the property
    /// system directly and skip the setter, so anything added here would not always run.
    /// </summary>
    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Subtitle
    {
        get => GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public string BackLabel
    {
        get => GetValue(BackLabelProperty);
        set => SetValue(BackLabelProperty, value);
    }

    public ICommand? BackCommand
    {
        get => GetValue(BackCommandProperty);
        set => SetValue(BackCommandProperty, value);
    }

    public ICommand? StopCommand
    {
        get => GetValue(StopCommandProperty);
        set => SetValue(StopCommandProperty, value);
    }

    public bool IsRunning
    {
        get => GetValue(IsRunningProperty);
        set => SetValue(IsRunningProperty, value);
    }

    public bool ShowStopButton
    {
        get => GetValue(ShowStopButtonProperty);
        set => SetValue(ShowStopButtonProperty, value);
    }

    // 标题右侧附加内容。
    public object? TitleAccessory
    {
        get => GetValue(TitleAccessoryProperty);
        set => SetValue(TitleAccessoryProperty, value);
    }

    // 标题下方的附加内容。
    public object? SubtitleContent
    {
        get => GetValue(SubtitleContentProperty);
        set => SetValue(SubtitleContentProperty, value);
    }

    // 右侧附加内容。
    public object? RightAccessory
    {
        get => GetValue(RightAccessoryProperty);
        set => SetValue(RightAccessoryProperty, value);
    }
}
