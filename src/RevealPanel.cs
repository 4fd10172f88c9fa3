/*
 * A decorator that reveals its child vertically by reporting only a fraction of the child's height
 * and clipping the rest. Toggling Expanded drives Progress toward 1 or 0, either with a 220 ms
 * ease-out animation or, when the panel is not loaded or client-area animation is turned off, in
 * one jump. Progress also feeds ChevronAngle, from 0 to 180 degrees. A revision counter shared by
 * the change handler, the completion callback and Settle makes callbacks from superseded
 * animations do nothing. Unloading settles straight to the final state.
 */
namespace BelreVel;

public sealed class RevealPanel : System.Windows.Controls.Decorator
{
    public static readonly System.Windows.DependencyProperty ExpandedProperty =
        System.Windows.DependencyProperty.Register(nameof(Expanded), typeof(bool), typeof(RevealPanel),
            new System.Windows.PropertyMetadata(false, Changed));

    public static readonly System.Windows.DependencyProperty ProgressProperty =
        System.Windows.DependencyProperty.Register(nameof(Progress), typeof(double), typeof(RevealPanel),
            new System.Windows.FrameworkPropertyMetadata(0.0, System.Windows.FrameworkPropertyMetadataOptions.AffectsMeasure, ProgressChanged));

    public static readonly System.Windows.DependencyProperty ChevronAngleProperty =
        System.Windows.DependencyProperty.Register(nameof(ChevronAngle), typeof(double), typeof(RevealPanel),
            new System.Windows.PropertyMetadata(0.0));

    private int motionRevision;

    public bool Expanded { get => (bool)GetValue(ExpandedProperty); set => SetValue(ExpandedProperty, value); }
    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
    public double ChevronAngle => (double)GetValue(ChevronAngleProperty);

    public RevealPanel()
    {
        ClipToBounds = true;
        Unloaded += (_, _) => Settle();
    }

    private static void ProgressChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // Progress is clamped before scaling, so 0.5 gives 90 degrees and any value past 1 stays
        // at 180.
        d.SetValue(ChevronAngleProperty, System.Math.Clamp((double)e.NewValue, 0, 1) * 180);
    }

    private static void Changed(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        var panel = (RevealPanel)d;
        // The current, possibly mid-animation, value is read before the animation is removed and
        // then written back as the local value. A reversal halfway through therefore starts from
        // where the motion is, not from the old base value.
        var from = panel.Progress;
        var target = panel.Expanded ? 1.0 : 0.0;
        // Each toggle takes a new revision; the completion callback below compares against it to
        // tell whether it is still the latest motion.
        var revision = ++panel.motionRevision;
        panel.BeginAnimation(ProgressProperty, null);
        panel.Progress = from;
        if (!panel.IsLoaded || !System.Windows.SystemParameters.ClientAreaAnimation)
        {
            panel.Progress = target;
            return;
        }
        var animation = new System.Windows.Media.Animation.DoubleAnimation(from, target,
            System.TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
        };
        animation.Completed += (_, _) =>
        {
            // Another toggle or a Settle has happened since this animation began, so its
            // completion must not overwrite the newer target.
            if (panel.motionRevision != revision) return;
            // The target is stored as the local value before the animation is removed, so Progress
            // stays at the target instead of falling back.
            panel.Progress = target;
            panel.BeginAnimation(ProgressProperty, null);
        };
        panel.BeginAnimation(ProgressProperty, animation, System.Windows.Media.Animation.HandoffBehavior.SnapshotAndReplace);
    }

    internal void Settle()
    {
        // Bumping the revision disarms any pending completion callback before the animation is
        // dropped and the final value is set.
        motionRevision++;
        BeginAnimation(ProgressProperty, null);
        Progress = Expanded ? 1 : 0;
    }

    protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
    {
        if (Child is null) return default;
        // Infinite height lets the child report its full natural height whatever the constraint.
        Child.Measure(new System.Windows.Size(constraint.Width, double.PositiveInfinity));
        // The reported height is the child's height times the clamped Progress: a 200-unit child
        // at 0.25 takes 50 units.
        return new(Child.DesiredSize.Width, Child.DesiredSize.Height * System.Math.Clamp(Progress, 0, 1));
    }

    protected override System.Windows.Size ArrangeOverride(System.Windows.Size size)
    {
        // The child is always arranged at its full height; ClipToBounds, set in the constructor,
        // hides whatever lies beyond the panel's reduced size.
        Child?.Arrange(new System.Windows.Rect(0, 0, size.Width, Child.DesiredSize.Height));
        return size;
    }
}
