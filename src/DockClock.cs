using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DockLite;

/// <summary>
/// The clock tile, in the look of the dock's tiles: the time, the date when asked, and the number
/// of shortcuts on the dock, over the animated background that ClockSettings.Background names.
/// </summary>
public sealed class DockClock : Border
{
    private static readonly DependencyProperty EffectOpacityProperty = DependencyProperty.Register(
        "EffectOpacity", typeof(double), typeof(DockClock),
        new FrameworkPropertyMetadata(0.65, FrameworkPropertyMetadataOptions.AffectsRender));

    private readonly TextBlock time = new() { FontSize = 20, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock date = new() { FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock count = new() { FontSize = 9, Opacity = 0.8, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly EffectAnimation animation;
    private string effectName = "Off";
    private bool motionPaused;
    private bool compactLayout;

    public DockClock()
    {
        animation = new(this, () => 1);
        BorderThickness = new(1);
        Padding = new(4);
        SetResourceReference(BackgroundProperty, "TileSurface");
        SetResourceReference(BorderBrushProperty, "GlossBorder");
        SetResourceReference(CornerRadiusProperty, "TileRadius");
        SetResourceReference(EffectOpacityProperty, "ClockBackgroundOpacity");
        StackPanel lines = new() { VerticalAlignment = VerticalAlignment.Center };
        // The time shrinks to fit rather than being cut, e.g. "12:45:30 PM" on the 76-pixel tile.
        lines.Children.Add(new Viewbox { Child = time, StretchDirection = StretchDirection.DownOnly });
        lines.Children.Add(date);
        lines.Children.Add(count);
        foreach (TextBlock line in new[] { time, date, count })
            line.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        Child = lines;
    }

    /// <summary>The narrower arrangement for the 76-pixel-wide vertical dock.</summary>
    public bool CompactLayout
    {
        get => compactLayout;
        set
        {
            compactLayout = value;
            Padding = new(value ? 2 : 4);
            time.FontSize = value ? 17 : 20;
        }
    }

    /// <summary>Example: 24-hour time with seconds and 5 shortcuts shows "14:05:09" and "5 shortcuts".</summary>
    public void Update(ClockSettings clock, DateTime now, int itemCount)
    {
        time.Text = now.ToString((clock.Use24Hour ? "HH:mm" : "h:mm") + (clock.ShowSeconds ? ":ss" : "")
                                 + (clock.Use24Hour ? "" : " tt"));
        date.Text = now.ToString(compactLayout ? "d MMM" : "ddd d MMM");
        date.Visibility = clock.ShowDate ? Visibility.Visible : Visibility.Collapsed;
        count.Text = itemCount == 1 ? "1 shortcut" : $"{itemCount} shortcuts";
        if (clock.Background != effectName)
        {
            effectName = clock.Background;
            animation.Run(!motionPaused && effectName != "Off");
            InvalidateVisual();
        }
    }

    /// <summary>True stops the background's animation while the dock is hidden.</summary>
    public void SetMotionPaused(bool paused)
    {
        motionPaused = paused;
        animation.Run(!motionPaused && effectName != "Off");
    }

    /// <summary>Rounds the tile fully for the Pill shape, else follows TileRadius again.</summary>
    public void SetPillShape(bool pill)
    {
        if (pill) CornerRadius = new(Math.Min(Width, Height) / 2);
        else SetResourceReference(CornerRadiusProperty, "TileRadius");
    }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        if (effectName == "Off") return;
        Rect bounds = new(RenderSize);
        drawing.PushClip(new RectangleGeometry(bounds, CornerRadius.TopLeft, CornerRadius.TopLeft));
        drawing.PushOpacity((double)GetValue(EffectOpacityProperty));
        BackgroundEffects.Draw(drawing, effectName, bounds, animation.Phase, 1, BackgroundEffects.Tint(this));
        drawing.Pop();
        drawing.Pop();
    }
}
