/*
 * Builds the application's shared look in code: one call to Populate appends styles, in a fixed
 * order, to the Styles collection it is given, covering windows, text, cards, buttons, inputs,
 * sidebar navigation, tags, data grids, tabs, icons, sliders and tooltips. Nearly every color is a
 * dynamic resource lookup created by Resource, so brushes follow the current theme's resources
 * rather than being fixed when the styles are built. A few small helpers build the shared
 * selectors (a button's content presenter, items and presenters of a segmented list box), while
 * AddPressStates and AddTagVariant add the repeated hover, pressed and tag-color styles. Order
 * matters: where two matching styles set the same property, the one added later is meant to win,
 * so the state styles come after their base styles.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml;

/// <summary>
/// Shared application styles (Styles/Common.axaml): typography, cards, buttons,
/// inputs, sidebar navigation, tags, data grids, tabs, icons and tooltips.
/// Colors are taken from dynamic theme resources.
/// </summary>
public partial class AppStyles
{
    /// <summary>
    /// Base URI passed to every FontFamily built here, so that family names in the lists below are
    /// resolved relative to this styles resource rather than to no location at all.
    /// </summary>
    private static readonly Uri BaseUri = new("avares://DallazoMonitor/Styles/Common.axaml");

    /// <summary>
    /// Comma-separated fallback list for the UI text font: the first family that can be found is
    /// used, and the generic system-ui at the end catches every system where none of the named ones
    /// exist.
    /// </summary>
    private const string UiFonts = "Inter, Segoe UI Variable, Segoe UI, SF Pro Text, Helvetica Neue, system-ui";
    /// <summary>
    /// Fallback list for fixed-width text, used only by the "mono" TextBlock class; it ends in the
    /// generic monospace family for the same reason as the UI list.
    /// </summary>
    private const string MonoFonts = "JetBrains Mono, Cascadia Mono, Consolas, SF Mono, Menlo, Monaco, monospace";

    /// <summary>
    /// Appends every style to the given collection in source order, which is the order the
    /// press-state and active-state overrides depend on; calling it twice would add every style
    /// twice. The service provider is used only when the segmented list box builds its items panel,
    /// which happens lazily each time the template function runs.
    /// </summary>
    public static void Populate(IServiceProvider serviceProvider, Styles styles)
    {
        // ── Base ──────────────────────────────────────────────────────────
        styles.Add(new Style(x => x.OfType<Window>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("AppBackground")),
                new Setter(TemplatedControl.FontFamilyProperty, new FontFamily(BaseUri, UiFonts)),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
            }
        });
        // Repeats the window's font family and size on UserControl, and also sets the primary text
        // color, which the Window style does not; a user control's content therefore gets the same
        // typography even if it is hosted somewhere other than a styled window.
        styles.Add(new Style(x => x.OfType<UserControl>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontFamilyProperty, new FontFamily(BaseUri, UiFonts)),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextPrimary")),
            }
        });

        // ── Segmented list box ────────────────────────────────────────────
        styles.Add(new Style(x => x.OfType<ListBox>().Class("segmented"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("SegmentTrackBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(3)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(ItemsControl.ItemsPanelProperty,
                    new FuncTemplate<Panel?>(() => (Panel?)SegmentedItemsPanel.Build(serviceProvider))),
            }
        });
        // Targets every ListBoxItem below a list box with the "segmented" class. Setting MinHeight
        // to 0 and padding to 14 by 7 lets the text and padding decide the segment height, instead
        // of a larger minimum from the theme.
        styles.Add(new Style(x => SegmentedItem(x))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 7)),
                new Setter(Layoutable.MarginProperty, new Thickness(0)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                new Setter(InputElement.CursorProperty, Hand()),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            }
        });
        // The visible segment pill is drawn on the item's template content presenter, not on the
        // ListBoxItem itself, so the rest state clears the presenter's fill and uses secondary
        // text.
        styles.Add(new Style(x => SegmentedPresenter(SegmentedItem(x)))
        {
            // Corner radius 7 on the pill sits inside the track's radius 9 and its padding of 3,
            // so the pill stays inside the rounded track.
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Clear()),
                new Setter(ContentPresenter.ForegroundProperty, Resource("TextSecondaryBrush")),
                new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(7)),
            }
        });
        // Hover fill for unselected segments. Selected segments are pinned by the two :selected
        // styles below.
        styles.Add(new Style(x => SegmentedPresenter(SegmentedItem(x).Class(":pointerover")))
        {
            // Only background and foreground change on hover; border brush and thickness keep
            // whatever the rest or selected style gave them.
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("CardHoverBrush")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("TextPrimaryBrush")),
            }
        });
        // The selected segment gets the active pill fill, primary text and a one-pixel card
        // border, which lifts it off the track brush set on the list box.
        styles.Add(new Style(x => SegmentedPresenter(SegmentedItem(x).Class(":selected")))
        {
            // These four setters are the selected look; the selected-plus-hover style below copies
            // them one for one, so a change here has to be made there too.
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("SegmentActivePillBrush")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("TextPrimaryBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, Resource("CardBorderBrush")),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(1)),
            }
        });
        // Selected plus hover repeats the selected look in full. It is more specific than the
        // hover-only style above, so a hovered selected segment never shows the hover brush,
        // whatever the order of the styles.
        styles.Add(new Style(x => SegmentedPresenter(SegmentedItem(x).Class(":selected").Class(":pointerover")))
        {
            // Same values as the selected style above, including the border thickness, so the
            // segment neither changes fill nor shifts by a border edge when the pointer enters it.
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("SegmentActivePillBrush")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("TextPrimaryBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, Resource("CardBorderBrush")),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(1)),
            }
        });

        // ── Typography ────────────────────────────────────────────────────
        styles.Add(new Style(x => x.OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("TextPrimary")),
            }
        });
        // h1 pairs size 22 with line height 28, a fixed 6-pixel gap between size and line; h2
        // below uses 15 with 22.
        styles.Add(new Style(x => x.OfType<TextBlock>().Class("h1"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 22d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.LineHeightProperty, 28d),
                new Setter(TextBlock.ForegroundProperty, Resource("TextPrimary")),
            }
        });
        // Second heading level: semibold at 15 with a 22-pixel line, still in primary text color.
        styles.Add(new Style(x => x.OfType<TextBlock>().Class("h2"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 15d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.LineHeightProperty, 22d),
                new Setter(TextBlock.ForegroundProperty, Resource("TextPrimary")),
            }
        });
        // h3 keeps the base size of 13 and has no line height, so it differs from body text only
        // in weight.
        styles.Add(new Style(x => x.OfType<TextBlock>().Class("h3"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, Resource("TextPrimary")),
            }
        });
        // Secondary text is both dimmer and one point smaller than body text, with an 18-pixel
        // line for multi-line hints.
        styles.Add(new Style(x => x.OfType<TextBlock>().Class("muted"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("TextMuted")),
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.LineHeightProperty, 18d),
            }
        });
        // Small caps-like labels: size 11, semibold, and 0.6 letter spacing to keep the short text
        // readable at that size.
        styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("TextMuted")),
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.LetterSpacingProperty, 0.6),
            }
        });
        // Only the font family and size change, so mono text keeps the foreground from the general
        // TextBlock style or from any other class it also carries.
        styles.Add(new Style(x => x.OfType<TextBlock>().Class("mono"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, new FontFamily(BaseUri, MonoFonts)),
                new Setter(TextBlock.FontSizeProperty, 12d),
            }
        });

        // ── Cards ─────────────────────────────────────────────────────────
        styles.Add(new Style(x => x.OfType<Border>().Class("card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("Surface")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(Decorator.PaddingProperty, new Thickness(22)),
                new Setter(Border.BorderBrushProperty, Resource("Border")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 1 2 0 #260F172A")),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new BrushTransition { Property = Border.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(150) },
                    new BoxShadowsTransition { Property = Border.BoxShadowProperty, Duration = TimeSpan.FromMilliseconds(180) },
                }),
            }
        });
        // Tighter card: smaller radius 12 and padding 16, no box shadow, and only the border brush
        // transition, since there is no shadow here to animate.
        styles.Add(new Style(x => x.OfType<Border>().Class("card-tight"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("Surface")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(Decorator.PaddingProperty, new Thickness(16)),
                new Setter(Border.BorderBrushProperty, Resource("Border")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new BrushTransition { Property = Border.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(150) },
                }),
            }
        });
        // Overlay border that is transparent at rest; turning off hit testing keeps it from taking
        // pointer input, so clicks and hover reach the elements it covers. The brush transition
        // fades the ring in and out over 150 ms.
        styles.Add(new Style(x => x.OfType<Border>().Class("hover-ring"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, Clear()),
                new Setter(InputElement.IsHitTestVisibleProperty, false),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new BrushTransition { Property = Border.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(150) },
                }),
            }
        });
        // While a Grid with the "card-host" class is under the pointer, every hover-ring Border
        // anywhere inside it takes the accent brush; leaving the grid drops this style and the
        // ring fades back to transparent.
        styles.Add(new Style(x => x.OfType<Grid>().Class("card-host").Class(":pointerover").Descendant().OfType<Border>().Class("hover-ring"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, Resource("AccentBrush")),
            }
        });

        // ── Buttons ───────────────────────────────────────────────────────
        styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("ButtonBackground")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextPrimary")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Border")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 7)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                new Setter(InputElement.CursorProperty, Hand()),
            }
        });
        // These transitions animate the presenter fills set by the press-state styles. Variants
        // that need instant changes replace them, as the sidebar nav presenter style below does.
        styles.Add(new Style(x => PresenterOf(x.OfType<Button>()))
        {
            // Both transitions are on the presenter, because the hover and pressed styles added by
            // AddPressStates change the presenter's background and border brush, not the button's
            // own properties.
            Setters =
            {
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new BrushTransition { Property = ContentPresenter.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(150) },
                    new BrushTransition { Property = ContentPresenter.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(150) },
                }),
            }
        });
        // Adds the hover and pressed styles for every button: both states use the ButtonHover fill
        // and the normal border brush on the presenter, and the class variants below override them
        // by being added later.
        AddPressStates(styles, x => x.OfType<Button>(), () => Resource("ButtonHover"), () => Resource("Border"));
        // A disabled button is faded to 45 percent opacity, and its cursor goes back to the arrow
        // so the hand from the base style no longer suggests it can be clicked.
        styles.Add(new Style(x => x.OfType<Button>().Class(":disabled"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.45),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Arrow)),
            }
        });
        // Keyboard focus shown only for focus-visible, so a mouse click does not leave an accent
        // border behind.
        styles.Add(new Style(x => x.OfType<Button>().Class(":focus-visible"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, Resource("AccentBrush")),
            }
        });

        // Primary buttons use the accent brush for both fill and border with opaque white text;
        // fill and border match so the border does not show as a separate edge.
        styles.Add(new Style(x => x.OfType<Button>().Class("primary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("Accent")),
                new Setter(TemplatedControl.ForegroundProperty, White()),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Accent")),
            }
        });
        // Hover and press of a primary button use AccentHover for both fill and border, keeping
        // the matched fill-and-border look in every state.
        AddPressStates(styles, x => x.OfType<Button>().Class("primary"), () => Resource("AccentHover"), () => Resource("AccentHover"));

        // Danger buttons follow the primary pattern with the Danger resource in place of the
        // accent.
        styles.Add(new Style(x => x.OfType<Button>().Class("danger"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("Danger")),
                new Setter(TemplatedControl.ForegroundProperty, White()),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Danger")),
            }
        });
        // DangerHover is passed as a method group, so each state style gets its own opaque brush
        // instance instead of a theme lookup; this hover color does not change with the theme.
        AddPressStates(styles, x => x.OfType<Button>().Class("danger"), DangerHover, DangerHover);

        // Ghost buttons have no visible fill or border at rest, only text.
        styles.Add(new Style(x => x.OfType<Button>().Class("ghost"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Clear()),
                new Setter(TemplatedControl.BorderBrushProperty, Clear()),
            }
        });
        // A ghost button shows a muted surface fill only on hover and press, and its border stays
        // transparent in every state.
        AddPressStates(styles, x => x.OfType<Button>().Class("ghost"), () => Resource("SurfaceMuted"), Clear);

        // Icon buttons drop the minimum size to zero, so an 18-pixel icon plus padding 8 on each
        // side gives a 34 by 34 button.
        styles.Add(new Style(x => x.OfType<Button>().Class("icon"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Clear()),
                new Setter(TemplatedControl.BorderBrushProperty, Clear()),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.MinHeightProperty, 0d),
            }
        });
        // Same hover treatment as ghost buttons: muted fill, transparent border.
        AddPressStates(styles, x => x.OfType<Button>().Class("icon"), () => Resource("SurfaceMuted"), Clear);

        // Header icon buttons have no border at all, and a radius of 20 with padding 10 around an
        // 18-pixel icon (38 by 38 in total) makes them round.
        styles.Add(new Style(x => x.OfType<Button>().Class("header-icon"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Clear()),
                new Setter(TemplatedControl.BorderBrushProperty, Clear()),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(20)),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(InputElement.CursorProperty, Hand()),
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextSecondaryBrush")),
            }
        });
        // Hover and press show the card hover fill on the presenter, with no border.
        AddPressStates(styles, x => x.OfType<Button>().Class("header-icon"), () => Resource("CardHoverBrush"), Clear);
        // Hover also swaps the secondary text color for the primary one; this style sits on the
        // button itself, so it changes the foreground that the content inherits.
        styles.Add(new Style(x => x.OfType<Button>().Class("header-icon").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextPrimaryBrush")),
            }
        });

        // ── Inputs ────────────────────────────────────────────────────────
        styles.Add(new Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("SurfaceMuted")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextPrimary")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("InputBorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 8)),
                new Setter(Layoutable.MinHeightProperty, 36d),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new BrushTransition { Property = TemplatedControl.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(150) },
                }),
            }
        });
        // The hover style targets the template's PART_BorderElement and resets it to the same
        // SurfaceMuted fill, so the box keeps its rest fill under the pointer instead of the hover
        // fill the theme's template styles give that part.
        styles.Add(new Style(x => x.OfType<TextBox>().Class(":pointerover").Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("SurfaceMuted")),
            }
        });
        // Focus recolors the template's border element rather than the TextBox's own BorderBrush,
        // because that part is what draws the visible border.
        styles.Add(new Style(x => x.OfType<TextBox>().Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, Resource("AccentBrush")),
            }
        });
        // Matches the TextBox sizing: same fill, border brush, radius and 36-pixel minimum height,
        // with 2 pixels less vertical padding.
        styles.Add(new Style(x => x.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("SurfaceMuted")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextPrimary")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("InputBorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6)),
                new Setter(Layoutable.MinHeightProperty, 36d),
                new Setter(InputElement.CursorProperty, Hand()),
            }
        });
        // Check boxes and toggle switches only gain the hand cursor; the rest of their look comes
        // from the theme.
        styles.Add(new Style(x => x.OfType<CheckBox>())
        {
            Setters =
            {
                new Setter(InputElement.CursorProperty, Hand()),
            }
        });
        // Same hand cursor for toggle switches.
        styles.Add(new Style(x => x.OfType<ToggleSwitch>())
        {
            Setters =
            {
                new Setter(InputElement.CursorProperty, Hand()),
            }
        });

        // ── Sidebar navigation ────────────────────────────────────────────
        styles.Add(new Style(x => x.OfType<Border>().Class("sidebar"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("SidebarBackgroundBrush")),
                new Setter(Border.BorderBrushProperty, Resource("SidebarDividerBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 1, 0)),
            }
        });
        // Nav items stretch across the sidebar and stretch their content, so the whole row is
        // clickable and any right-aligned content reaches the edge.
        styles.Add(new Style(x => x.OfType<Button>().Class("nav"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Clear()),
                new Setter(TemplatedControl.BorderBrushProperty, Clear()),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 10)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(TemplatedControl.ForegroundProperty, Resource("SidebarTextBrush")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
            }
        });
        // Overrides the generic button presenter style for nav items.
        styles.Add(new Style(x => PresenterOf(x.OfType<Button>().Class("nav")))
        {
            // An empty Transitions collection replaces the 150 ms brush transitions, so hover and
            // active fills on nav items change at once.
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Clear()),
                new Setter(ContentPresenter.BorderBrushProperty, Clear()),
                new Setter(Animatable.TransitionsProperty, new Transitions()),
            }
        });
        // Nav hover and press use the sidebar hover fill with no border on the presenter.
        AddPressStates(styles, x => x.OfType<Button>().Class("nav"), () => Resource("SidebarItemHoverBrush"), Clear);
        // Hover lifts the nav text to the active text color without applying the active fill.
        styles.Add(new Style(x => x.OfType<Button>().Class("nav").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Resource("SidebarItemActiveText")),
            }
        });
        // Marks the current page; "active" is a plain class, so code or markup has to add and
        // remove it, as neither selection nor pointer state sets it.
        styles.Add(new Style(x => x.OfType<Button>().Class("nav").Class("active"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("SidebarItemActiveBrush")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("SidebarItemActiveText")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            }
        });
        // The button's Background alone does not show, because the nav presenter style above
        // clears the presenter fill; this style puts the active brush on the presenter itself.
        styles.Add(new Style(x => PresenterOf(x.OfType<Button>().Class("nav").Class("active")))
        {
            // The border is cleared again here so the active item never shows a presenter border.
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("SidebarItemActiveBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, Clear()),
            }
        });
        // Re-applies the active brush for hover and press, so an active item looks the same under
        // the pointer. It must stay after the generic nav press states above.
        AddPressStates(styles, x => x.OfType<Button>().Class("nav").Class("active"), () => Resource("SidebarItemActiveBrush"), Clear);
        // Keeps the active text color for a hovered active item, after the plain nav hover style
        // has set its own foreground.
        styles.Add(new Style(x => x.OfType<Button>().Class("nav").Class("active").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Resource("SidebarItemActiveText")),
            }
        });
        // The general TextBlock style sets a foreground on every TextBlock, which would override
        // the color a nav button passes down, so text inside nav items is recolored here directly.
        styles.Add(new Style(x => x.OfType<Button>().Class("nav").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("SidebarTextBrush")),
            }
        });
        // Hover color for text inside a nav item, for the same reason as above.
        styles.Add(new Style(x => x.OfType<Button>().Class("nav").Class(":pointerover").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("SidebarItemActiveText")),
            }
        });
        // Active color for text inside an active nav item; it is added after the hover text style,
        // so text in an active item keeps this color.
        styles.Add(new Style(x => x.OfType<Button>().Class("nav").Class("active").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("SidebarItemActiveText")),
            }
        });

        // Fixed 24 by 24 toggle with no padding and centered content, so its icon sits in the
        // middle whatever its own size.
        styles.Add(new Style(x => x.OfType<Button>().Class("sidebar-toggle"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Clear()),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(Layoutable.WidthProperty, 24d),
                new Setter(Layoutable.HeightProperty, 24d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, Hand()),
                new Setter(Animatable.TransitionsProperty, null),
            }
        });
        // The toggle's presenter is styled directly rather than through AddPressStates so each
        // state also sets the 6-pixel radius on the presenter.
        styles.Add(new Style(x => PresenterOf(x.OfType<Button>().Class("sidebar-toggle")))
        {
            // Rest state: transparent fill and border on a presenter rounded to 6.
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Clear()),
                new Setter(ContentPresenter.BorderBrushProperty, Clear()),
                new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(6)),
            }
        });
        // Hover state of the toggle.
        styles.Add(new Style(x => PresenterOf(x.OfType<Button>().Class("sidebar-toggle").Class(":pointerover")))
        {
            // Sidebar hover fill, no border, radius kept at 6.
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("SidebarItemHoverBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, Clear()),
                new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(6)),
            }
        });
        // Pressed state of the toggle; added after the hover style, so a press while hovering
        // shows this fill.
        styles.Add(new Style(x => PresenterOf(x.OfType<Button>().Class("sidebar-toggle").Class(":pressed")))
        {
            // Pressed uses the active sidebar fill, giving a visible press that differs from
            // hover.
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("SidebarItemActiveBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, Clear()),
                new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(6)),
            }
        });

        // ── Pills and tags ────────────────────────────────────────────────
        styles.Add(new Style(x => x.OfType<Border>().Class("pill"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("SurfaceMuted")),
                new Setter(Border.BorderBrushProperty, Resource("Border")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(Decorator.PaddingProperty, new Thickness(10, 4)),
            }
        });
        // Base tag shape only: border thickness, a radius of 999 that rounds any normal tag height
        // into a capsule, and padding. Fill, border and text colors come from a variant class
        // added by AddTagVariant; a tag without one has no brushes set here.
        styles.Add(new Style(x => x.OfType<Border>().Class("tag"))
        {
            Setters =
            {
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(Decorator.PaddingProperty, new Thickness(9, 3)),
            }
        });
        // Text in every tag is small and semibold; the variant styles only change its color.
        styles.Add(new Style(x => x.OfType<Border>().Class("tag").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            }
        });
        // Each call pairs a tag class with its background, border and text resource keys; for
        // example "tag-throttle" gets the soft accent fill with an accent border and accent text.
        // A new variant needs one more call here and the three resources in the theme.
        AddTagVariant(styles, "tag-shell", "InputBackgroundBrush", "DividerBrush", "TextSecondaryBrush");
        // Throttle tags: soft accent fill, accent border and text.
        AddTagVariant(styles, "tag-throttle", "AccentSoftBrush", "AccentBrush", "AccentBrush");
        // Language tags use the success brushes.
        AddTagVariant(styles, "tag-language", "SuccessSoftBrush", "SuccessBrush", "SuccessBrush");
        // Framework tags use the warning brushes.
        AddTagVariant(styles, "tag-framework", "WarningSoftBrush", "WarningBrush", "WarningBrush");
        // No-internet tags use the error brushes; shell tags above use neutral input and divider
        // brushes.
        AddTagVariant(styles, "tag-no-internet", "ErrorSoftBrush", "ErrorBrush", "ErrorBrush");

        // A divider is a Border one pixel high whose background is the line; it stretches across
        // its container by default.
        styles.Add(new Style(x => x.OfType<Border>().Class("divider"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 1d),
                new Setter(Border.BackgroundProperty, Resource("DividerBrush")),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            }
        });

        // ── Data grid ─────────────────────────────────────────────────────
        styles.Add(new Style(x => x.OfType<DataGrid>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Clear()),
                new Setter(TemplatedControl.BorderBrushProperty, Clear()),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(DataGrid.GridLinesVisibilityProperty, DataGridGridLinesVisibility.Horizontal),
                new Setter(DataGrid.HorizontalGridLinesBrushProperty, Resource("DividerBrush")),
                new Setter(DataGrid.VerticalGridLinesBrushProperty, Clear()),
                new Setter(DataGrid.RowBackgroundProperty, Clear()),
            }
        });
        // Column headers use small semibold muted text with a one-pixel bottom line in the same
        // divider brush as the row lines.
        styles.Add(new Style(x => x.OfType<DataGridColumnHeader>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Clear()),
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextMutedBrush")),
                new Setter(TemplatedControl.FontSizeProperty, 11d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 8)),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("DividerBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
            }
        });
        // Gives rows a minimum height of 34 so short cells still line up in even rows.
        styles.Add(new Style(x => x.OfType<DataGridRow>())
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 34d),
            }
        });
        // Hover on a row recolors the BackgroundRectangle in the row template with the card hover
        // brush at half opacity, so the hover stays a light tint over the transparent rows.
        styles.Add(new Style(x => x.OfType<DataGridRow>().Class(":pointerover").Template().OfType<Rectangle>().Name("BackgroundRectangle"))
        {
            Setters =
            {
                new Setter(Shape.FillProperty, Resource("CardHoverBrush")),
                new Setter(Visual.OpacityProperty, 0.5),
            }
        });
        // Cells use 12-point text, one point below the base 13, with padding 10 by 6.
        styles.Add(new Style(x => x.OfType<DataGridCell>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 6)),
            }
        });

        // ── Tabs ──────────────────────────────────────────────────────────
        styles.Add(new Style(x => x.OfType<TabItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextMutedBrush")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 8)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(InputElement.CursorProperty, Hand()),
            }
        });
        // The selected tab moves from muted to primary text.
        styles.Add(new Style(x => x.OfType<TabItem>().Class(":selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextPrimaryBrush")),
            }
        });
        // Hover gives the same primary text as selection, so only selection keeps it once the
        // pointer leaves.
        styles.Add(new Style(x => x.OfType<TabItem>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextPrimaryBrush")),
            }
        });

        // ── Icons ─────────────────────────────────────────────────────────
        styles.Add(new Style(x => x.OfType<PathIcon>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextPrimary")),
                new Setter(Layoutable.WidthProperty, 18d),
                new Setter(Layoutable.HeightProperty, 18d),
            }
        });
        // Only the foreground changes; size still comes from the base PathIcon style or a size
        // class.
        styles.Add(new Style(x => x.OfType<PathIcon>().Class("muted"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextMuted")),
            }
        });
        // Small icons are 14 by 14; combining "sm" with "lg" gives whichever of the two was added
        // later.
        styles.Add(new Style(x => x.OfType<PathIcon>().Class("sm"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 14d),
                new Setter(Layoutable.HeightProperty, 14d),
            }
        });
        // Large icons are 22 by 22.
        styles.Add(new Style(x => x.OfType<PathIcon>().Class("lg"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 22d),
                new Setter(Layoutable.HeightProperty, 22d),
            }
        });

        // Sliders only gain the hand cursor.
        styles.Add(new Style(x => x.OfType<Slider>())
        {
            Setters =
            {
                new Setter(InputElement.CursorProperty, Hand()),
            }
        });

        // ── Tooltips ──────────────────────────────────────────────────────
        styles.Add(new Style(x => x.OfType<ToolTip>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("CardElevatedBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("CardBorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 6)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextPrimaryBrush")),
            }
        });
    }

    /// <summary>
    /// Creates a new dynamic resource reference on each call, so every setter has its own binding
    /// that looks up the key at runtime and updates when the resource changes, such as on a theme
    /// switch.
    /// </summary>
    private static IBinding Resource(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// The brush value is in ARGB form with a zero alpha byte, so this is a fully transparent
    /// brush; unlike a null brush, the element keeps a background that can be hit-tested and
    /// animated.
    /// </summary>
    private static object Clear() => new ImmutableSolidColorBrush(0x00FFFFFFu);

    /// <summary>
    /// Opaque white brush, fixed and not taken from the theme.
    /// </summary>
    private static object White() => new ImmutableSolidColorBrush(0xFFFFFFFFu);

    /// <summary>
    /// Fixed opaque brush for danger button hover and press.
    /// </summary>
    private static object DangerHover() => new ImmutableSolidColorBrush(0xFFDC2626u);

    /// <summary>
    /// Returns a new hand cursor instance for each setter that uses it.
    /// </summary>
    private static Cursor Hand() => new(StandardCursorType.Hand);

    /// <summary>
    /// Reaches into the button's template for the content presenter named PART_ContentPresenter,
    /// which is where the hover, pressed and active fills are drawn.
    /// </summary>
    private static Selector PresenterOf(Selector button) =>
        button.Template().OfType<ContentPresenter>().Name("PART_ContentPresenter");

    /// <summary>
    /// Builds the selector for every ListBoxItem at any depth below a "segmented" list box; the
    /// selector argument may be null at the start of a chain, as the style lambdas pass it.
    /// </summary>
    private static Selector SegmentedItem(Selector? selector) =>
        selector.OfType<ListBox>().Class("segmented").Descendant().OfType<ListBoxItem>();

    /// <summary>
    /// Selects the content presenter inside the item's template; unlike PresenterOf, it does not
    /// match by part name.
    /// </summary>
    private static Selector SegmentedPresenter(Selector item) =>
        item.Template().OfType<ContentPresenter>();

    /// <summary>Hover and pressed looks of a button's content presenter.</summary>
    private static void AddPressStates(Styles styles, Func<Selector?, Selector> button, Func<object?> background, Func<object?> border)
    {
        // Each call adds exactly two styles, hover first and pressed second, so during a press
        // (when hover is usually also active) the pressed style is the one added later.
        foreach (var state in new[] { ":pointerover", ":pressed" })
        {
            // The loop variable is a fresh variable on each pass, so each lambda captures its own
            // state name.
            styles.Add(new Style(x => PresenterOf(button(x).Class(state)))
            {
                // background and border are invoked once per state, so the two styles never share
                // one setter value object.
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, background()),
                    new Setter(ContentPresenter.BorderBrushProperty, border()),
                }
            });
        }
    }

    /// <summary>A colored tag variant and the text inside it.</summary>
    private static void AddTagVariant(Styles styles, string variant, string background, string border, string text)
    {
        // Adds two styles per variant: one for the tag's fill and border, and one for the text
        // inside it.
        styles.Add(new Style(x => x.OfType<Border>().Class("tag").Class(variant))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource(background)),
                new Setter(Border.BorderBrushProperty, Resource(border)),
            }
        });
        // Text color is set on the TextBlocks directly because the general TextBlock style would
        // otherwise override anything passed down from the Border.
        styles.Add(new Style(x => x.OfType<Border>().Class("tag").Class(variant).Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource(text)),
            }
        });
    }
}
