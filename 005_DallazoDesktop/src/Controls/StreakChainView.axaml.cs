/*
 * Plays a short scale "pop" on a streak day cell that represents today. The constructor creates
 * one ScaleTransform and attaches it to the CellHost border with a centered origin. Both the reset
 * on a data context change and the animation act on that same transform. Each change to
 * PlayAnimation runs the animation through a class handler, and the integer's value itself is
 * never read.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Dallazo.Desktop.ViewModels;

namespace Dallazo.Desktop.Controls;

public class StreakChainView : UserControl
{
    /// <summary>
    /// This acts only as a trigger, so callers change the integer to replay the pop.
    /// </summary>
    public static readonly StyledProperty<int> PlayAnimationProperty =
        AvaloniaProperty.Register<StreakChainView, int>(nameof(PlayAnimation));

    public int PlayAnimation
    {
        get => GetValue(PlayAnimationProperty);
        set => SetValue(PlayAnimationProperty, value);
    }

    private ScaleTransform? _hostTransform;
    internal Border CellHost = null!;

    public StreakChainView()
    {
        // This must run before the lookup below so the XAML tree exists; if the border isn't
        // found, the transform stays unattached and animating it shows nothing.
        InitializeComponent();
        _hostTransform = new ScaleTransform(1.0, 1.0);
        var cell = this.FindControl<Border>("CellHost");
        if (cell != null)
        {
            cell.RenderTransform = _hostTransform;
            // Pivot at the center so scale doesn't drift the cell downward.
            cell.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
        }
        DataContextChanged += OnDataContextChanged;
    }

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        CellHost = this.FindNameScope()?.Find<Border>("CellHost")!;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // A reused container may still hold the scale the last animation
        // ended at; reset it to normal size when it now shows today.
        if (DataContext is StreakDayCellViewModel cell && cell.IsToday && _hostTransform != null)
        {
            _hostTransform.ScaleX = 1.0;
            _hostTransform.ScaleY = 1.0;
        }
    }

    static StreakChainView()
    {
        // The returned task is discarded, so setting the property does not wait for the animation
        // to finish.
        PlayAnimationProperty.Changed.AddClassHandler<StreakChainView>((c, _) => c.AnimateTodayAsync());
    }

    private async Task AnimateTodayAsync()
    {
        // Cells for other days ignore the trigger, so raising it on every cell animates only
        // today's.
        if (DataContext is not StreakDayCellViewModel cell || !cell.IsToday) return;
        if (_hostTransform == null) return;

        // Scale snaps UP sharply then settles down — punchier "pop"
        // and visibly unmistakable. ~480ms end to end.
        // 0%   -> 0.7  (cell shrinks)
        // 46%  -> 1.12 (pops up)
        // 70%  -> 0.96 (small overshoot)
        // 100% -> 1.0  (settles in)
        var animation = new global::Avalonia.Animation.Animation
        {
            // Cues are fractions of this duration, so the 1.12 peak lands near 221 ms (0.46 × 480)
            // and 0.96 near 336 ms. Forward fill holds the final 1.0 afterwards.
            Duration = TimeSpan.FromMilliseconds(480),
            FillMode = FillMode.Forward,
            Easing = new LinearEasing()
        };
        animation.Children.Add(new KeyFrame { Cue = new Cue(0.0), Setters =
        {
            new Setter(ScaleTransform.ScaleXProperty, 0.7),
            new Setter(ScaleTransform.ScaleYProperty, 0.7)
        }});
        animation.Children.Add(new KeyFrame { Cue = new Cue(0.46), KeySpline = new KeySpline(0.2, 0.7, 0.2, 1.0), Setters =
        {
            new Setter(ScaleTransform.ScaleXProperty, 1.12),
            new Setter(ScaleTransform.ScaleYProperty, 1.12)
        }});
        animation.Children.Add(new KeyFrame { Cue = new Cue(0.7), Setters =
        {
            new Setter(ScaleTransform.ScaleXProperty, 0.96),
            new Setter(ScaleTransform.ScaleYProperty, 0.96)
        }});
        animation.Children.Add(new KeyFrame { Cue = new Cue(1.0), Setters =
        {
            new Setter(ScaleTransform.ScaleXProperty, 1.0),
            new Setter(ScaleTransform.ScaleYProperty, 1.0)
        }});

        // Scaling a render transform leaves the layout size unchanged, so neighbouring cells don't
        // move during the pop.
        await animation.RunAsync(_hostTransform);
    }
}
