/*
 * Draws a determinate or indeterminate progress meter and drives its motion through a Phase
 * property animated from 0 to 1. Changes to Value or IsIndeterminate, plus load, unload and
 * visibility changes, all lead to Animate, which starts or stops the single repeating Phase
 * animation to match the current state. OnRender reads Phase on every frame. In indeterminate mode
 * it positions a lit band; otherwise it moves a faint white sheen over the filled cells.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BelreVel;

/// <summary>Segmented meter drawn as a fixed 28-cell grid, with a moving highlight while in progress.</summary>
public sealed class ProgressTrack : FrameworkElement
{
    /// <summary>
    /// Besides redrawing, a Value change re-runs Animate, because reaching 0 or Maximum must stop
    /// the sweep.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(ProgressTrack), new FrameworkPropertyMetadata(0.0,
            FrameworkPropertyMetadataOptions.AffectsRender, Changed));
    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum), typeof(double), typeof(ProgressTrack), new FrameworkPropertyMetadata(100.0,
            FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register(
        nameof(IsIndeterminate), typeof(bool), typeof(ProgressTrack), new FrameworkPropertyMetadata(false,
            FrameworkPropertyMetadataOptions.AffectsRender, Changed));
    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
        nameof(Foreground), typeof(Brush), typeof(ProgressTrack), new FrameworkPropertyMetadata(Brushes.MediumPurple,
            FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register(
        nameof(Background), typeof(Brush), typeof(ProgressTrack), new FrameworkPropertyMetadata(Brushes.DimGray,
            FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Phase has no CLR wrapper and is touched only by Animate, Stop and OnRender. Each animated
    /// tick redraws through AffectsRender.
    /// </summary>
    public static readonly DependencyProperty PhaseProperty = DependencyProperty.Register(
        "Phase", typeof(double), typeof(ProgressTrack), new FrameworkPropertyMetadata(0.0,
            FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public bool IsIndeterminate
    {
        get => (bool)GetValue(IsIndeterminateProperty);
        set => SetValue(IsIndeterminateProperty, value);
    }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public Brush Background { get => (Brush)GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }

    public ProgressTrack()
    {
        Loaded += (_, _) => Animate();
        Unloaded += (_, _) => Stop();
        IsVisibleChanged += (_, _) => Animate();
    }

    /// <summary>
    /// Static change callback shared by Value and IsIndeterminate.
    /// </summary>
    static void Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e) => ((ProgressTrack)obj).Animate();

    /// <summary>
    /// Stops the sweep only until the next Animate call, which any Value, IsIndeterminate, load or
    /// visibility change triggers.
    /// </summary>
    public void Pause() => Stop();
    void Stop()
    {
        // Removing the animation returns Phase to its base value of 0.
        BeginAnimation(PhaseProperty, null);
        animating = false;
    }
    internal void UpdateMotion() => Animate();
    void Animate()
    {
        // A determinate meter animates only strictly between 0 and Maximum, so empty and full bars
        // stay static.
        bool shouldAnimate = IsLoaded && IsVisible && !UiMotion.Paused && SystemParameters.ClientAreaAnimation &&
                             (IsIndeterminate || Value > 0 && Value < Maximum);
        // The flag makes repeated calls no-ops, so a running sweep is not restarted from 0.
        if (shouldAnimate == animating) return;
        if (!shouldAnimate) { Stop(); return; }
        animating = true;
        var sweep = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(1.6))
        {
            RepeatBehavior = RepeatBehavior.Forever
        };
        // Limits the sweep to 30 frames per second.
        Timeline.SetDesiredFrameRate(sweep, 30);
        BeginAnimation(PhaseProperty, sweep);
    }
    private bool animating;

    protected override void OnRender(DrawingContext d)
    {
        base.OnRender(d);
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        const int cells = 28; const double gap = 3;
        // Example: a width of 365 gives (365 − 81) / 28 ≈ 10.14 per cell. Math.Max keeps each cell
        // at least 1 pixel wide.
        double cell = Math.Max(1, (ActualWidth - gap * (cells - 1)) / cells);
        // A Maximum below 1 is treated as 1. Value 37 with Maximum 100 gives 0.37.
        double fraction = Math.Clamp(Value / Math.Max(1, Maximum), 0, 1);
        double phase = (double)GetValue(PhaseProperty);
        for (int cellIndex = 0; cellIndex < cells; cellIndex++)
        {
            var rect = new Rect(cellIndex * (cell + gap), 0, cell, ActualHeight);
            d.DrawRoundedRectangle(Background, null, rect, 2, 2);
            // Indeterminate: brightness falls linearly to zero at 0.2 of the track from phase,
            // about 5.6 cells either side. Determinate: 0.37 × 28 = 10.36, so cells 0–9 are full,
            // cell 10 fills 36% of its width, and the rest are skipped.
            double opacity = IsIndeterminate ? Math.Max(0, 1 - Math.Abs(cellIndex / (double)cells - phase) * 5) :
                             Math.Clamp(fraction * cells - cellIndex, 0, 1);
            if (opacity <= 0) continue;
            // In determinate mode a partial fill is expressed by width rather than opacity, so the
            // pushed opacity is 1.
            d.PushOpacity(IsIndeterminate ? opacity : 1);
            d.DrawRoundedRectangle(Foreground, null, new Rect(rect.X, 0, rect.Width * (IsIndeterminate ? 1 : opacity), rect.Height), 2, 2);
            if (!IsIndeterminate && Value < Maximum)
            {
                // Sheen opacity peaks at 0.23 where phase lies and is visible within about 6.4
                // cells of it. It is nested inside the outer opacity push.
                d.PushOpacity(Math.Max(0, .23 - Math.Abs(cellIndex / (double)cells - phase)));
                d.DrawRoundedRectangle(Brushes.White, null, rect, 2, 2);
                d.Pop();
            }
            // Pops the opacity pushed for this cell, keeping pushes and pops balanced for every
            // drawn cell.
            d.Pop();
        }
    }
}
