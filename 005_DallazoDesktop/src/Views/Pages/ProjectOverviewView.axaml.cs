#pragma warning disable CA1416
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Projektanker.Icons.Avalonia;
using Dallazo.Core.Models;
using Dallazo.Desktop.Controls;
using Dallazo.Desktop.Views.Shell;

namespace Dallazo.Desktop.Views.Pages;


public partial class ProjectOverviewView : UserControl
{
    /// <summary>
    /// The whole tree is built once here, so the DataContext can be assigned later; every path
    /// binding resolves when the inherited DataContext arrives.
    /// </summary>
    public ProjectOverviewView()
    {
        // Built without a service provider: nothing below reads from it.
        Populate(null!, this);
    }

    /// <summary>
    /// Fills the given view in place. The constructor calls it once; a second call would add a
    /// second copy of every style and replace Content.
    /// </summary>
    internal static void Populate(IServiceProvider serviceProvider, ProjectOverviewView view)
    {
        ((ResourceDictionary)view.Resources).AddDeferred("TechIcon", provider => BuildTechIcon(provider!));

        // Applies to every Border carrying the class, which here means the Git card and each
        // nested project card. Brushes come through dynamic resources, so a theme switch recolours
        // cards without rebuilding them.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("overview-card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("CardBackgroundBrush")),
                new Setter(Border.BorderBrushProperty, Resource("CardBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(Decorator.PaddingProperty, new Thickness(22)),
            }
        });
        // Every label built by SectionLabel gets this small, spaced, muted look.
        view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("section-label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.LetterSpacingProperty, 0.5),
                new Setter(TextBlock.ForegroundProperty, Resource("TextMutedBrush")),
            }
        });
        // A corner radius of 999 is far larger than any pill's height, so the ends stay fully
        // round whatever the text length. Background and border brushes are not set here, because
        // StatusPill binds them for each pill.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("status-pill"))
        {
            Setters =
            {
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(Decorator.PaddingProperty, new Thickness(10, 4, 10, 4)),
            }
        });
        // The descendant selector reaches TextBlocks nested inside StackPanels too, such as the
        // Clean and behind-origin content. This is why PillText sets no font size or weight.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("status-pill").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            }
        });
        // Base look of the three "open in" buttons; the two styles below change only the hover and
        // pressed colours.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("action-chip"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("InputBackgroundBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("InputBorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 7, 14, 7)),
            }
        });
        // Targets the ContentPresenter named PART_ContentPresenter inside the button's template.
        // If the active button template has no presenter with that name, the hover colours never
        // apply.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("action-chip").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("CardHoverBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, Resource("AccentBrush")),
            }
        });
        // Pressed uses the same brushes as hover, so a press adds no extra visual change beyond
        // hovering.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("action-chip").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("CardHoverBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, Resource("AccentBrush")),
            }
        });
        // Also reused by folder chips, so technology badges and folder names share one chip look.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("tech-badge"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("InputBackgroundBrush")),
                new Setter(Border.BorderBrushProperty, Resource("InputBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(Decorator.PaddingProperty, new Thickness(12, 6, 12, 6)),
            }
        });

        // Row 0 (star) holds the scrolling page and row 1 (Auto) holds the footer, so the footer
        // stays fixed while the content above it scrolls.
        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        view.Content = root;

        var scrollViewer = new ScrollViewer();
        Grid.SetRow(scrollViewer, 0);
        root.Children.Add(scrollViewer);

        // The header takes its natural height and the body gets the rest; the margins inset the
        // page 40 on each side and 28 top and bottom.
        var page = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(40, 28, 40, 28)
        };
        scrollViewer.Content = page;

        // Title and subtitle come from the DataContext, while the back-button label is a resource
        // string. The stop button is driven by HasActiveSession and StopProjectCommand.
        var header = new ProjectPageHeader();
        Grid.SetRow(header, 0);
        header.Bind(ProjectPageHeader.TitleProperty, new Binding("ProjectName"));
        header.Bind(ProjectPageHeader.SubtitleProperty, new Binding("ProjectDirectory"));
        header.Bind(ProjectPageHeader.BackCommandProperty, new Binding("GoToDashboardCommand"));
        // Resource returns an IBinding, so a dynamic resource can be passed to Bind just like a
        // path Binding.
        header.Bind(ProjectPageHeader.BackLabelProperty, Resource("Header_GoToDashboard"));
        header.Bind(ProjectPageHeader.StopCommandProperty, new Binding("StopProjectCommand"));
        header.Bind(ProjectPageHeader.IsRunningProperty, new Binding("HasActiveSession"));
        page.Children.Add(header);

        var body = new StackPanel { Spacing = 22 };
        Grid.SetRow(body, 1);
        page.Children.Add(body);

        // Tech stack and "open in" actions
        var topGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        // The whole tech-stack and "open in" row collapses while ProjectName is null or empty, for
        // example before a project is loaded.
        topGrid.Bind(Visual.IsVisibleProperty, new Binding("ProjectName") { Converter = StringConverters.IsNotNullOrEmpty });
        body.Children.Add(topGrid);

        var techColumn = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 12, 0) };
        Grid.SetColumn(techColumn, 0);
        techColumn.Children.Add(SectionLabel("Overview_TechStack"));
        // Each item builds its own badge, and a wrap panel lets the badges flow onto new lines
        // when the column is narrow.
        var technologies = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(() => CreateTechnologiesPanel()),
            ItemTemplate = new FuncDataTemplate<DetectedTechnology>((_, _) => CreateTechnologyItem())
        };
        technologies.Bind(ItemsControl.ItemsSourceProperty, new Binding("Technologies"));
        techColumn.Children.Add(technologies);
        topGrid.Children.Add(techColumn);

        var openInColumn = new StackPanel { Spacing = 10, Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(openInColumn, 1);
        openInColumn.Children.Add(SectionLabel("Overview_OpenIn"));
        var actions = new WrapPanel { Orientation = Orientation.Horizontal };
        // The tooltip is literal text, while the chip label comes from a resource key.
        var vsCodeButton = ActionChip("OpenInEditorCommand", "Launches `code` with this folder as the workspace",
            "fa-solid fa-code", "AccentBrush", "Overview_OpenVsCode");
        // Only the editor chip has a visibility condition; the terminal and file-manager chips
        // always show.
        vsCodeButton.Bind(Visual.IsVisibleProperty, new Binding("CanOpenInEditor"));
        actions.Children.Add(vsCodeButton);
        actions.Children.Add(ActionChip("OpenInTerminalCommand", "Uses your preferred shell (per-project or global)",
            "fa-solid fa-terminal", "SuccessBrush", "Overview_OpenTerminal"));
        actions.Children.Add(ActionChip("RevealInFileExplorerCommand", "Open this folder in the OS file manager",
            "fa-solid fa-folder-open", "WarningBrush", "Overview_OpenFileExplorer"));
        openInColumn.Children.Add(actions);
        topGrid.Children.Add(openInColumn);

        // Git card and side panels
        var cardsGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        body.Children.Add(cardsGrid);

        // The right margin of 11 here plus the side column's left margin of 11 makes a 22 gutter,
        // matching the body's 22 spacing.
        var gitCard = new Border { Margin = new Thickness(0, 0, 11, 0) };
        gitCard.Classes.Add("overview-card");
        Grid.SetColumn(gitCard, 0);
        cardsGrid.Children.Add(gitCard);

        // The six Auto rows are: 0 header, 1 status pills, 2 tracking line, 3 Git message, 4
        // commits label, 5 commit list. A row whose content is hidden collapses to zero height.
        var gitGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto") };
        gitCard.Child = gitGrid;

        var gitHeader = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 14) };
        Grid.SetRow(gitHeader, 0);
        gitHeader.Children.Add(SectionLabel("Overview_Git"));
        var branchRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var branchIcon = CreateIcon("fa-solid fa-code-branch", 14, "AccentBrush");
        branchIcon.Bind(Visual.IsVisibleProperty, new Binding("IsGitRepository"));
        branchRow.Children.Add(branchIcon);
        var branchName = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 16 };
        branchName.Bind(TextBlock.ForegroundProperty, Resource("TextPrimaryBrush"));
        branchName.Bind(TextBlock.TextProperty, new Binding("CurrentBranch"));
        branchName.Bind(Visual.IsVisibleProperty, new Binding("IsGitRepository"));
        branchRow.Children.Add(branchName);
        // The "!" prefix in the path negates the boolean, so exactly one of the branch name and
        // this notice shows at a time.
        var notAGitRepo = new TextBlock { FontSize = 13 };
        notAGitRepo.Classes.Add("muted");
        notAGitRepo.Bind(TextBlock.TextProperty, Resource("Overview_NotAGitRepo"));
        notAGitRepo.Bind(Visual.IsVisibleProperty, new Binding("!IsGitRepository"));
        branchRow.Children.Add(notAGitRepo);
        gitHeader.Children.Add(branchRow);
        gitGrid.Children.Add(gitHeader);

        // The pills are added directly to Items rather than through ItemsSource, so each pill is
        // its own item and each has its own visibility binding.
        var statusPills = new ItemsControl
        {
            Margin = new Thickness(0, 0, 0, 12),
            ItemsPanel = new FuncTemplate<Panel>(() => CreateGitStatusPanel())
        };
        Grid.SetRow(statusPills, 1);
        statusPills.Bind(Visual.IsVisibleProperty, new Binding("IsGitRepository"));

        var cleanContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        cleanContent.Children.Add(CreateIcon("fa-solid fa-check", 10, "SuccessBrush"));
        var cleanText = new TextBlock { Text = "Clean" };
        cleanText.Bind(TextBlock.ForegroundProperty, Resource("SuccessBrush"));
        cleanContent.Children.Add(cleanText);
        // Shown whenever IsDirty is false; its "Clean" text is literal rather than a resource.
        statusPills.Items.Add(StatusPill("SuccessSoftBrush", "SuccessBrush", new Binding("!IsDirty"), cleanContent));

        // The staged, unstaged and untracked pills each have their own flag, so several can show
        // at once next to each other.
        statusPills.Items.Add(StatusPill("WarningSoftBrush", "WarningBrush", new Binding("HasStagedChanges"),
            PillText("Overview_StatusStaged", "WarningBrush")));
        statusPills.Items.Add(StatusPill("WarningSoftBrush", "WarningBrush", new Binding("HasUnstagedChanges"),
            PillText("Overview_StatusUnstaged", "WarningBrush")));
        statusPills.Items.Add(StatusPill("InputBackgroundBrush", "DividerBrush", new Binding("HasUntrackedFiles"),
            PillText("Overview_StatusUntracked", "TextSecondaryBrush")));

        var behindContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        behindContent.Children.Add(CreateIcon("fa-solid fa-arrow-down", 10, "AccentBrush"));
        var behindText = new TextBlock();
        behindText.Bind(TextBlock.ForegroundProperty, Resource("AccentBrush"));
        // Each inline is its own run. With CommitsBehind = 3 the line reads "3", then a space run,
        // then " behind origin · pull suggested".
        behindText.Inlines.Add(BoundRun(new Binding("CommitsBehind")));
        behindText.Inlines.Add(" ");
        behindText.Inlines.Add(new Run { Text = " behind origin · pull suggested" });
        behindContent.Children.Add(behindText);
        // This pill shows only while HasUpstreamUpdates is true, whatever CommitsBehind holds.
        statusPills.Items.Add(StatusPill("AccentSoftBrush", "AccentBrush", new Binding("HasUpstreamUpdates"), behindContent));
        gitGrid.Children.Add(statusPills);

        // The star column holds the tracking text and ahead/behind counts; the Auto column pushes
        // the last-fetched text to the right edge.
        var trackingGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 14)
        };
        Grid.SetRow(trackingGrid, 2);
        trackingGrid.Bind(Visual.IsVisibleProperty, new Binding("IsGitRepository"));
        var trackingRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        var trackingText = new TextBlock { FontSize = 12 };
        trackingText.Classes.Add("muted");
        trackingText.Inlines.Add(new Run { Text = "Tracking " });
        trackingText.Inlines.Add(" ");
        // When UpstreamRef is null, TargetNullValue fills in, so the line reads "Tracking no
        // upstream".
        trackingText.Inlines.Add(BoundRun(new Binding("UpstreamRef") { TargetNullValue = "no upstream" }));
        trackingRow.Children.Add(trackingText);
        var aheadBehindText = new TextBlock { FontSize = 12 };
        aheadBehindText.Classes.Add("muted");
        // The counts show only when an upstream exists. With CommitsAhead = 2 and CommitsBehind =
        // 5 the runs render as up-arrow 2 and down-arrow 5, separated by the padded "↓" run.
        aheadBehindText.Bind(Visual.IsVisibleProperty, new Binding("UpstreamRef") { Converter = ObjectConverters.IsNotNull });
        aheadBehindText.Inlines.Add(new Run { Text = "↑ " });
        aheadBehindText.Inlines.Add(" ");
        aheadBehindText.Inlines.Add(BoundRun(new Binding("CommitsAhead")));
        aheadBehindText.Inlines.Add(" ");
        aheadBehindText.Inlines.Add(new Run { Text = "   ↓ " });
        aheadBehindText.Inlines.Add(" ");
        aheadBehindText.Inlines.Add(BoundRun(new Binding("CommitsBehind")));
        trackingRow.Children.Add(aheadBehindText);
        trackingGrid.Children.Add(trackingRow);
        var lastFetchedText = new TextBlock { FontSize = 12 };
        Grid.SetColumn(lastFetchedText, 1);
        lastFetchedText.Classes.Add("muted");
        // Shows LastFetchedAtText exactly as the DataContext formats it; nothing is reformatted
        // here.
        lastFetchedText.Bind(TextBlock.TextProperty, new Binding("LastFetchedAtText"));
        trackingGrid.Children.Add(lastFetchedText);
        gitGrid.Children.Add(trackingGrid);

        // Row 3 shows only when GitMessage is not null. Because the check is IsNotNull, an empty
        // string still shows an empty warning box.
        var gitErrorBorder = new Border
        {
            Margin = new Thickness(0, 0, 0, 14),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12)
        };
        Grid.SetRow(gitErrorBorder, 3);
        gitErrorBorder.Bind(Visual.IsVisibleProperty, new Binding("GitMessage") { Converter = ObjectConverters.IsNotNull });
        gitErrorBorder.Bind(Border.BackgroundProperty, Resource("WarningSoftBrush"));
        gitErrorBorder.Bind(Border.BorderBrushProperty, Resource("WarningBrush"));
        var gitErrorContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        gitErrorContent.Children.Add(CreateIcon("fa-solid fa-circle-exclamation", 12, "WarningBrush"));
        var gitErrorText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        gitErrorText.Bind(TextBlock.ForegroundProperty, Resource("WarningBrush"));
        gitErrorText.Bind(TextBlock.TextProperty, new Binding("GitMessage"));
        gitErrorContent.Children.Add(gitErrorText);
        gitErrorBorder.Child = gitErrorContent;
        gitGrid.Children.Add(gitErrorBorder);

        // The shared label gets an extra margin here so it sits apart from the Git message above
        // it.
        var recentCommitsLabel = SectionLabel("Overview_RecentCommits");
        Grid.SetRow(recentCommitsLabel, 4);
        recentCommitsLabel.Margin = new Thickness(0, 4, 0, 10);
        recentCommitsLabel.Bind(Visual.IsVisibleProperty, new Binding("IsGitRepository"));
        gitGrid.Children.Add(recentCommitsLabel);

        // No ItemsPanel is set, so commits stack vertically in the default panel, one row per
        // GitCommit.
        var recentCommits = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<GitCommit>((_, _) => CreateCommitItem())
        };
        Grid.SetRow(recentCommits, 5);
        recentCommits.Bind(ItemsControl.ItemsSourceProperty, new Binding("RecentCommits"));
        recentCommits.Bind(Visual.IsVisibleProperty, new Binding("IsGitRepository"));
        gitGrid.Children.Add(recentCommits);

        // When HasFolderSection is false, this column hides but cardsGrid keeps two star columns.
        // The Git card therefore still takes only half the width.
        var sideColumn = new StackPanel { Margin = new Thickness(11, 0, 0, 0), Spacing = 12 };
        Grid.SetColumn(sideColumn, 1);
        sideColumn.Bind(Visual.IsVisibleProperty, new Binding("HasFolderSection"));
        cardsGrid.Children.Add(sideColumn);

        var nestedPanel = new StackPanel { Spacing = 12 };
        // The nested-projects panel and the folder panel each have their own flag and hide
        // independently inside the visible column.
        nestedPanel.Bind(Visual.IsVisibleProperty, new Binding("HasNestedProjects"));
        nestedPanel.Children.Add(SectionLabel("Overview_NestedProjects"));
        nestedPanel.Children.Add(Description("Overview_NestedDescription"));
        var nestedProjects = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<NestedProject>((_, _) => CreateNestedProjectItem())
        };
        nestedProjects.Bind(ItemsControl.ItemsSourceProperty, new Binding("NestedProjects"));
        nestedPanel.Children.Add(nestedProjects);
        sideColumn.Children.Add(nestedPanel);

        var folderPanel = new StackPanel { Spacing = 12 };
        folderPanel.Bind(Visual.IsVisibleProperty, new Binding("HasTopLevelFolders"));
        folderPanel.Children.Add(SectionLabel("Overview_FolderStructure"));
        folderPanel.Children.Add(Description("Overview_FolderStructureDescription"));
        // Items are plain strings; CreateFolderItem binds "." so each chip shows the string
        // itself.
        var folders = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(() => CreateFolderStructurePanel()),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => CreateFolderItem())
        };
        folders.Bind(ItemsControl.ItemsSourceProperty, new Binding("TopLevelFolders"));
        folderPanel.Children.Add(folders);
        sideColumn.Children.Add(folderPanel);

        // Footer navigation
        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(40, 16, 40, 16)
        };
        // The top border of 1 draws a divider line between the scrolling page and the footer.
        Grid.SetRow(footer, 1);
        footer.Bind(Border.BackgroundProperty, Resource("AppBackgroundBrush"));
        footer.Bind(Border.BorderBrushProperty, Resource("DividerBrush"));
        root.Children.Add(footer);

        // IsOverviewActive marks the overview entry as the current page in the footer.
        var footerNav = new ProjectFooterNav
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            IsOverviewActive = true
        };
        footerNav.Bind(ProjectFooterNav.GoToMonitoringCommandProperty, new Binding("GoToMonitoringCommand"));
        // The overview command is set to null rather than bound, so the overview entry has no
        // command on this page. The other four entries are bound to the DataContext.
        footerNav.GoToOverviewCommand = null;
        footerNav.Bind(ProjectFooterNav.GoToHistoryCommandProperty, new Binding("GoToHistoryCommand"));
        footerNav.Bind(ProjectFooterNav.GoToComparisonCommandProperty, new Binding("GoToComparisonCommand"));
        footerNav.Bind(ProjectFooterNav.OpenSettingsCommandProperty, new Binding("OpenSettingsCommand"));
        footer.Child = footerNav;

        // Gives the view its own name scope and completes it once the tree is built, so no further
        // names can be registered in it.
        var nameScope = new NameScope();
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// A dynamic resource binding looks the key up from the target control upward and reapplies the
    /// value when the resource changes, for example on a theme or language switch.
    /// </summary>
    private static IBinding Resource(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// The text comes from a resource key, and its look comes from the "section-label" style
    /// defined in Populate.
    /// </summary>
    private static TextBlock SectionLabel(string textKey)
    {
        var label = new TextBlock();
        label.Classes.Add("section-label");
        label.Bind(TextBlock.TextProperty, Resource(textKey));
        return label;
    }

    /// <summary>
    /// Wraps its text and uses the "muted" class; used for the short explanations under the
    /// side-panel labels.
    /// </summary>
    private static TextBlock Description(string textKey)
    {
        var description = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        description.Classes.Add("muted");
        description.Bind(TextBlock.TextProperty, Resource(textKey));
        return description;
    }

    /// <summary>
    /// value is the icon-class string passed to the Icon control. The foreground follows the given
    /// brush key, and the icon is centred vertically within its row.
    /// </summary>
    private static Icon CreateIcon(string value, double fontSize, string brushKey)
    {
        var icon = new Icon { Value = value, FontSize = fontSize };
        icon.Bind(TemplatedControl.ForegroundProperty, Resource(brushKey));
        icon.VerticalAlignment = VerticalAlignment.Center;
        return icon;
    }

    /// <summary>
    /// The right and bottom margins of 8 keep a gap between chips both across and after a wrap. The
    /// command is resolved by path on the DataContext.
    /// </summary>
    private static Button ActionChip(string commandPath, string toolTip, string iconValue, string iconBrushKey, string textKey)
    {
        var button = new Button { Margin = new Thickness(0, 0, 8, 8) };
        button.Classes.Add("action-chip");
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        ToolTip.SetTip(button, toolTip);

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(CreateIcon(iconValue, 12, iconBrushKey));
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, Resource(textKey));
        text.FontSize = 12;
        text.FontWeight = FontWeight.SemiBold;
        text.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(text);
        button.Content = content;
        return button;
    }

    /// <summary>
    /// The caller supplies the visibility binding, so each pill carries its own show condition
    /// while sharing the "status-pill" shape.
    /// </summary>
    private static Border StatusPill(string backgroundKey, string borderKey, IBinding visibility, Control child)
    {
        var pill = new Border { Margin = new Thickness(0, 0, 8, 8) };
        pill.Classes.Add("status-pill");
        pill.Bind(Border.BackgroundProperty, Resource(backgroundKey));
        pill.Bind(Border.BorderBrushProperty, Resource(borderKey));
        pill.Bind(Visual.IsVisibleProperty, visibility);
        pill.Child = child;
        return pill;
    }

    /// <summary>
    /// Only text and colour are set here; size and weight come from the status-pill descendant
    /// style.
    /// </summary>
    private static TextBlock PillText(string textKey, string foregroundKey)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, Resource(textKey));
        text.Bind(TextBlock.ForegroundProperty, Resource(foregroundKey));
        return text;
    }

    /// <summary>
    /// Binding a Run, rather than TextBlock.Text, lets a bound value sit between literal runs in
    /// the same TextBlock.
    /// </summary>
    private static Run BoundRun(IBinding binding)
    {
        var run = new Run();
        run.Bind(Run.TextProperty, binding);
        return run;
    }
    /// <summary>
    /// The "TechIcon" resource: a template that draws a technology's glyph, tinted with the accent.
    /// </summary>
    private static IDataTemplate BuildTechIcon(IServiceProvider provider)
        => new FuncDataTemplate<DetectedTechnology>((tech, _) => CreateIcon(tech?.Kind switch
        {
            TechnologyKind.NodeJs => "fa-brands fa-node-js",
            TechnologyKind.Python => "fa-brands fa-python",
            TechnologyKind.JavaMaven or TechnologyKind.JavaGradle or TechnologyKind.Kotlin or TechnologyKind.Scala => "fa-brands fa-java",
            TechnologyKind.Rust => "fa-brands fa-rust",
            TechnologyKind.Php => "fa-brands fa-php",
            TechnologyKind.Swift => "fa-brands fa-swift",
            TechnologyKind.Go => "fa-brands fa-golang",
            TechnologyKind.Shell or TechnologyKind.PowerShell => "fa-solid fa-terminal",
            _ => "fa-solid fa-code",
        }, 12, "AccentBrush"));

    /// <summary>
    /// Each call returns a new panel, because every ItemsControl that uses the template needs its
    /// own panel instance.
    /// </summary>
    private static Panel CreateGitStatusPanel() => new WrapPanel { Orientation = Orientation.Horizontal };

    /// <summary>
    /// This factory is used both by the top tech-stack list and by each nested project card, so
    /// every list gets its own panel.
    /// </summary>
    private static Panel CreateTechnologiesPanel() => new WrapPanel { Orientation = Orientation.Horizontal };

    /// <summary>
    /// Lets folder chips flow across lines like the technology badges do.
    /// </summary>
    private static Panel CreateFolderStructurePanel() => new WrapPanel { Orientation = Orientation.Horizontal };

    /// <summary>A technology badge: glyph, name and version.</summary>
    private static Control CreateTechnologyItem()
    {
        // The right and bottom margins of 8 space the badges inside their wrap panel.
        var badge = new Border { Margin = new Thickness(0, 0, 8, 8) };
        badge.Classes.Add("tech-badge");
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Content is the item itself, and the ContentTemplate is the "TechIcon" resource, so the
        // template receives the DetectedTechnology. A null item or an unmapped Kind falls back to
        // the generic code glyph.
        var icon = new ContentControl { VerticalAlignment = VerticalAlignment.Center };
        icon.Bind(ContentControl.ContentProperty, new Binding("."));
        icon.Bind(ContentControl.ContentTemplateProperty, Resource("TechIcon"));
        content.Children.Add(icon);
        var name = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        name.Bind(TextBlock.ForegroundProperty, Resource("TextPrimaryBrush"));
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        content.Children.Add(name);
        var version = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        version.Classes.Add("muted");
        version.Bind(TextBlock.TextProperty, new Binding("Version"));
        // The version text hides when Version is null or empty, so a badge shows just the glyph
        // and the name.
        version.Bind(Visual.IsVisibleProperty, new Binding("Version") { Converter = StringConverters.IsNotNullOrEmpty });
        content.Children.Add(version);
        badge.Child = content;
        return badge;
    }

    /// <summary>A commit line: short SHA, subject, and author on the right.</summary>
    private static Control CreateCommitItem()
    {
        // The SHA and author columns size to their text, and the subject gets the remaining width.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 0, 0, 8) };
        var sha = new TextBlock { FontSize = 12, Margin = new Thickness(0, 0, 10, 0) };
        sha.Classes.Add("mono");
        sha.Bind(TextBlock.ForegroundProperty, Resource("AccentBrush"));
        sha.Bind(TextBlock.TextProperty, new Binding("ShortSha"));
        row.Children.Add(sha);
        // A long subject is cut with an ellipsis instead of wrapping, so each commit stays on one
        // line.
        var subject = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(subject, 1);
        subject.Bind(TextBlock.ForegroundProperty, Resource("TextPrimaryBrush"));
        subject.Bind(TextBlock.TextProperty, new Binding("Subject"));
        row.Children.Add(subject);
        var author = new TextBlock { FontSize = 11, Margin = new Thickness(10, 0, 0, 0) };
        Grid.SetColumn(author, 2);
        author.Classes.Add("muted");
        author.Bind(TextBlock.TextProperty, new Binding("Author"));
        row.Children.Add(author);
        return row;
    }

    /// <summary>A folder chip: folder glyph and the folder's name.</summary>
    private static Control CreateFolderItem()
    {
        // Reuses the tech-badge style, so folder chips match technology badges in shape and
        // colour.
        var chip = new Border { Margin = new Thickness(0, 0, 8, 8) };
        chip.Classes.Add("tech-badge");
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(CreateIcon("fa-solid fa-folder", 12, "WarningBrush"));
        var name = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        name.Bind(TextBlock.ForegroundProperty, Resource("TextPrimaryBrush"));
        // "." is the string item itself, that is, the folder name.
        name.Bind(TextBlock.TextProperty, new Binding("."));
        content.Children.Add(name);
        chip.Child = content;
        return chip;
    }

    /// <summary>A nested project card: its path inside this project and its technologies.</summary>
    private static Control CreateNestedProjectItem()
    {
        // Reuses the overview-card style, so each nested project is a padded card inside the side
        // column.
        var card = new Border { Margin = new Thickness(0, 0, 0, 8) };
        card.Classes.Add("overview-card");
        var content = new StackPanel { Spacing = 8 };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(CreateIcon("fa-solid fa-folder-tree", 12, "AccentBrush"));
        var path = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold };
        path.Bind(TextBlock.ForegroundProperty, Resource("TextPrimaryBrush"));
        path.Bind(TextBlock.TextProperty, new Binding("RelativePath"));
        header.Children.Add(path);
        content.Children.Add(header);
        // Reuses the same panel and item factories as the top-level stack. Here "Technologies"
        // resolves against the NestedProject item rather than the page's DataContext.
        var technologies = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(() => CreateTechnologiesPanel()),
            ItemTemplate = new FuncDataTemplate<DetectedTechnology>((_, _) => CreateTechnologyItem())
        };
        technologies.Bind(ItemsControl.ItemsSourceProperty, new Binding("Technologies"));
        content.Children.Add(technologies);
        card.Child = content;
        return card;
    }
}
