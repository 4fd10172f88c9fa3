/*
 * Shared animation helpers for panels, scroll reveals and element entry, each falling back to an
 * instant change when system client-area animation is off. Panel and Enter set the final value as
 * the base value first and run FillBehavior.Stop animations over it, so the end state holds once
 * the animation ends or is replaced. Scroll reveals are tracked per ScrollViewer in a weak table,
 * so a new reveal, CancelScroll or user input can cancel the pending one.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace BelreVel;

static class UiMotion
{
    internal const int OpenMilliseconds = 220;
    internal const int CloseMilliseconds = 160;
    /// <summary>
    /// Read by ProgressTrack.Animate; while it is true, no meter starts its sweep.
    /// </summary>
    internal static bool Paused { get; private set; }

    internal static void Panel(FrameworkElement layer, FrameworkElement panel, bool opening,
        Action completed, bool immediate = false)
    {
        // Current values are read before the animations are cleared, so an interrupted open or
        // close continues from where it was on screen instead of jumping.
        var from = layer.Opacity;
        // Any other transform type is replaced with a fresh TranslateTransform.
        var motion = panel.RenderTransform as TranslateTransform ??
                     (TranslateTransform)(panel.RenderTransform = new TranslateTransform());
        var fromY = motion.Y;
        layer.BeginAnimation(UIElement.OpacityProperty, null);
        motion.BeginAnimation(TranslateTransform.YProperty, null);
        if (immediate || !SystemParameters.ClientAreaAnimation)
        { layer.Opacity = opening ? 1 : 0; motion.Y = 0; completed(); return; }
        layer.Opacity = opening ? 1 : 0; motion.Y = opening ? 0 : 10;
        var time = TimeSpan.FromMilliseconds(opening ? OpenMilliseconds : CloseMilliseconds);
        var fade = new DoubleAnimation(from, opening ? 1 : 0, time)
        { EasingFunction = new CubicEase { EasingMode = opening ? EasingMode.EaseOut : EasingMode.EaseIn },
          FillBehavior = FillBehavior.Stop };
        // completed is tied only to the fade; the slide uses the same duration.
        fade.Completed += (_, _) => completed();
        layer.BeginAnimation(UIElement.OpacityProperty, fade);
        // Closing slides down to 10; both directions of the slide use ease-out.
        motion.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(fromY, opening ? 0 : 10, time)
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
              FillBehavior = FillBehavior.Stop });
    }
    internal static void CancelScroll(ScrollViewer viewer)
    {
        // Does nothing when no reveal is pending for this viewer.
        if (Scrolls.TryGetValue(viewer, out var state)) state.Cancel?.Invoke();
    }
    internal static async Task RevealAfterExpansion(ScrollViewer viewer,
        FrameworkElement target, Func<bool> valid)
    {
        // Cancels any earlier reveal on the same viewer, so at most one reveal drives its offset.
        CancelScroll(viewer);
        var state = Scrolls.GetOrCreateValue(viewer);
        bool cancelled = false;
        void Cancel()
        {
            cancelled = true;
            var current = viewer.VerticalOffset;
            viewer.BeginAnimation(ScrollOffsetProperty, null);
            // Removing the animation can fall back to an older base value. Resetting the base to
            // the captured offset, plus an explicit scroll for the case where the value did not
            // change, leaves the viewer where it was.
            viewer.SetValue(ScrollOffsetProperty, current);
            viewer.ScrollToVerticalOffset(current);
            viewer.PreviewMouseWheel -= OnInput; viewer.PreviewMouseDown -= OnInput;
            viewer.PreviewKeyDown -= OnInput; viewer.PreviewTouchDown -= OnInput;
            viewer.Unloaded -= OnInput;
            // Clears the slot only if it still holds this reveal's canceller, so a newer reveal's
            // canceller survives.
            if (state.Cancel == (Action)Cancel)
                state.Cancel = null;
        }
        state.Cancel = Cancel;
        // Any wheel, click, key, touch or unload ends the reveal, so user scrolling takes over at
        // once.
        viewer.PreviewMouseWheel += OnInput; viewer.PreviewMouseDown += OnInput;
        viewer.PreviewKeyDown += OnInput; viewer.PreviewTouchDown += OnInput;
        viewer.Unloaded += OnInput;
        // After the optional 240 ms delay, every condition is rechecked because the target or
        // viewer may have changed meanwhile.
        if (SystemParameters.ClientAreaAnimation) await Task.Delay(240);
        if (cancelled || !valid() || !target.IsLoaded || target.Visibility != Visibility.Visible ||
            viewer.Visibility != Visibility.Visible) { Cancel(); return; }
        // Forces layout so the target's position and ActualHeight reflect its current expanded
        // state.
        viewer.UpdateLayout();
        var position = target.TransformToAncestor(viewer).Transform(new Point(0, target.ActualHeight));
        var start = viewer.VerticalOffset;
        void OnInput(object? s, RoutedEventArgs e) => Cancel();
        // The target is already expanded. Reveal its visible bottom when,
        // and only when, that bottom is below the viewport; never cover an
        // already visible trigger or pull it toward the top edge.
        var end = Math.Clamp(start + Math.Max(0, position.Y - viewer.ViewportHeight + 16),
            0, viewer.ScrollableHeight);
        void Completed(object? sender, EventArgs e)
        {
            // Cancel removes the animation first, then the explicit scroll lands exactly on end.
            if (!cancelled && valid()) { Cancel(); viewer.ScrollToVerticalOffset(end); }
            else Cancel();
        }
        // A distance under 1 pixel counts as nothing to do. Example: start 100, target bottom 500,
        // viewport 400 gives end 216 before clamping.
        if (end - start < 1) { Cancel(); return; }
        if (!SystemParameters.ClientAreaAnimation)
        { Cancel(); viewer.ScrollToVerticalOffset(end); return; }
        // Seeds the base value with start, so both the animation and any later removal begin from
        // the real offset.
        viewer.SetValue(ScrollOffsetProperty, start);
        var scroll = new DoubleAnimation(start, end, TimeSpan.FromMilliseconds(240))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        scroll.Completed += Completed;
        // Animates the private attached property, whose change callback forwards each value to
        // ScrollToVerticalOffset, because VerticalOffset itself is read-only.
        viewer.BeginAnimation(ScrollOffsetProperty, scroll, HandoffBehavior.SnapshotAndReplace);
    }

    internal static void Enter(UIElement element)
    {
        // Clears any earlier fade and sets the base value to 1 before the optional fade from 0.45.
        element.BeginAnimation(UIElement.OpacityProperty, null);
        element.Opacity = 1;
        if (!SystemParameters.ClientAreaAnimation) return;
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(.45, 1, TimeSpan.FromMilliseconds(170))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
              FillBehavior = FillBehavior.Stop });
    }

    /// <summary>
    /// Weak keys let a viewer be collected while its state is attached.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ScrollViewer, ScrollMotion> Scrolls = new();

    /// <summary>
    /// The callback assumes the target is a ScrollViewer and scrolls it to each new value.
    /// </summary>
    private static readonly DependencyProperty ScrollOffsetProperty =
        DependencyProperty.RegisterAttached("ScrollOffset", typeof(double), typeof(UiMotion),
            new PropertyMetadata(0.0, (d, e) => ((ScrollViewer)d).ScrollToVerticalOffset((double)e.NewValue)));

    /// <summary>
    /// Holds the single canceller for the viewer's current reveal, or null when none is pending.
    /// </summary>
    private sealed class ScrollMotion { internal Action? Cancel; }
}
