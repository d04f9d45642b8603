using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using System;

namespace Dallazo.Desktop.Controls;

/// <summary>
/// Lightweight confetti overlay. Plays a brief radial burst of small
/// coloured dots from the centre of the parent, fades out, then clears.
/// Designed to be dropped on top of any tile / card; sits inside a
/// <see cref="Canvas"/> with <c>IsHitTestVisible = false</c>
/// so it never steals clicks.
///
/// Pure C# animation — no shader, no asset bundling.
/// </summary>
public sealed class ConfettiBurst : UserControl
{
    public static readonly StyledProperty<bool> BurstProperty =
        AvaloniaProperty.Register<ConfettiBurst, bool>(nameof(Burst));

    private readonly Canvas _canvas;

    public bool Burst
    {
        get => GetValue(BurstProperty);
        set => SetValue(BurstProperty, value);
    }

    static ConfettiBurst()
    {
        BurstProperty.Changed.AddClassHandler<ConfettiBurst>((c, e) =>
        {
            // Only a change to true starts a burst. The returned task is not awaited, so the
            // handler returns at once.
            if (e.NewValue is bool b && b) c.FireAsync();
        });
    }

    public ConfettiBurst()
    {
        _canvas = new Canvas { IsHitTestVisible = false };
        Content = _canvas;
        IsHitTestVisible = false;
    }

    private static readonly string[] Palette =
    {
        "#F59E0B", "#FBBF24", "#FCD34D", // amber
        "#10B981", "#3B82F6", "#6366F1", // emerald / info / indigo
        "#EC4899", "#8B5CF6", "#EF4444", // pink / violet / danger
    };

    private const int ParticleCount = 22;
    private const int DurationMs = 900;

    private async Task FireAsync()
    {
        var bounds = _canvas.Bounds;
        // Even if the parent hasn't measured yet, retry once after a tick
        // so the animation runs even on first toggle.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            await Task.Delay(50);
            bounds = _canvas.Bounds;
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                // Resetting to false lets the next true register as a change. SetCurrentValue
                // leaves any binding on Burst in place.
                SetCurrentValue(BurstProperty, false);
                return;
            }
        }

        // Remove dots left by an earlier burst.
        _canvas.Children.Clear();

        var rng = new Random();
        var cx = bounds.Width / 2.0;
        var cy = bounds.Height / 2.0;

        var batch = new List<(TranslateTransform tx, double endX, double endY, Ellipse dot)>(ParticleCount);
        for (var i = 0; i < ParticleCount; i++)
        {
            var angle = rng.NextDouble() * Math.PI * 2;
            // Travel distance falls between 60 and 140 px from the centre.
            var dist = 60 + rng.NextDouble() * 80;
            var dx = Math.Cos(angle) * dist;
            // This -25 and the +60 added below give a net +35 downward shift. Straight up at 100
            // px ends at Y = -100 + 35 = -65.
            var dy = Math.Sin(angle) * dist - 25;

            var tx = new TranslateTransform();
            tx.Transitions = new Transitions
            {
                new DoubleTransition
                {
                    Property = TranslateTransform.XProperty,
                    Duration = TimeSpan.FromMilliseconds(DurationMs),
                    Easing = new CubicEaseOut(),
                },
                new DoubleTransition
                {
                    Property = TranslateTransform.YProperty,
                    Duration = TimeSpan.FromMilliseconds(DurationMs),
                    Easing = new CubicEaseOut(),
                },
            };

            // Width and height are drawn separately, so each dot is 5–9 px per side and may be
            // slightly oval.
            var dot = new Ellipse
            {
                Width = 5 + rng.NextDouble() * 4,
                Height = 5 + rng.NextDouble() * 4,
                Fill = new SolidColorBrush(Color.Parse(Palette[rng.Next(Palette.Length)])),
                RenderTransform = tx,
                Transitions = new Transitions
                {
                    new DoubleTransition
                    {
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(DurationMs),
                    },
                },
            };

            // The dot's top-left corner, not its middle, sits on the centre point.
            Canvas.SetLeft(dot, cx);
            Canvas.SetTop(dot, cy);
            _canvas.Children.Add(dot);

            // Stage 1: snap to start at the centre (no target value set yet).
            // Stage 2: set the outward end so the transitions animate to it.
            batch.Add((tx, dx, dy + 60, dot));
        }

        // Render the start positions before arming the transition.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);

        // These values are set only after the render tick, so the transitions animate from 0 and
        // full opacity instead of jumping.
        foreach (var (tx, ex, ey, dot) in batch)
        {
            tx.X = ex;
            tx.Y = ey;
            dot.Opacity = 0;
        }

        // The extra 50 ms lets the transitions finish before the dots are removed.
        await Task.Delay(DurationMs + 50);
        _canvas.Children.Clear();
        SetCurrentValue(BurstProperty, false);
    }
}
