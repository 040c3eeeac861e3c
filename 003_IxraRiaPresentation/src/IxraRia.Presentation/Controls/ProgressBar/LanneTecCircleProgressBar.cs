using Avalonia;
using Avalonia.Controls.Primitives;

namespace IxraRia.Presentation.Controls.ProgressBar;

/// <summary>
/// A circular progress indicator: an arc that fills with <see cref="RangeBase.Value"/> between
/// <see cref="RangeBase.Minimum"/> and <see cref="RangeBase.Maximum"/> (0-100 by default), or spins while
/// <see cref="IsInfinite"/>.
/// </summary>
public class LanneTecCircleProgressBar : RangeBase
{
    public static readonly StyledProperty<bool> IsInfiniteProperty =
        AvaloniaProperty.Register<LanneTecCircleProgressBar, bool>(nameof(IsInfinite));

    public static readonly DirectProperty<LanneTecCircleProgressBar, double> SweepAngleProperty =
        AvaloniaProperty.RegisterDirect<LanneTecCircleProgressBar, double>(nameof(SweepAngle), o => o.SweepAngle);

    private const double InfiniteSweepAngle = 90;

    private double _sweepAngle;

    static LanneTecCircleProgressBar()
    {
        MaximumProperty.OverrideDefaultValue<LanneTecCircleProgressBar>(100);
    }

    public bool IsInfinite
    {
        get => GetValue(IsInfiniteProperty);
        set => SetValue(IsInfiniteProperty, value);
    }

    /// <summary>
    /// The arc drawn: the share of the range reached, in degrees (a fixed quarter while infinite).
    /// </summary>
    public double SweepAngle
    {
        get => _sweepAngle;
        private set => SetAndRaise(SweepAngleProperty, ref _sweepAngle, value);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == ValueProperty || change.Property == MinimumProperty ||
            change.Property == MaximumProperty || change.Property == IsInfiniteProperty)
        {
            var range = Maximum - Minimum;
            SweepAngle = IsInfinite
                ? InfiniteSweepAngle
                : range <= 0 ? 0 : Math.Clamp((Value - Minimum) / range, 0, 1) * 360;
        }
    }
}
