using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DockLite;

/// <summary>
/// The dock's body. Its outline follows the window resource "DockShape": "Rounded", "Pill",
/// "Square" and "Soft square" are the CornerRadius that MainWindow sets, and every other name in
/// MainWindow.Shapes draws its outline from the table below, filled with Background and stroked
/// with BorderBrush. "ChromeTrim" adds a bright line just inside the outline, and EffectName draws
/// an animated background inside it.
/// </summary>
public sealed class ShapeBorder : Border
{
    private static readonly DependencyProperty ShapeNameProperty = Register("ShapeName", "Rounded");
    private static readonly DependencyProperty ChromeTrimProperty = Register("ChromeTrim", false);
    private static readonly DependencyProperty ContrastProperty = Register("Contrast", 1.0);
    private static readonly DependencyProperty SpeedProperty = Register("Speed", 1.0);

    /// <summary>
    /// Each outline in a 100 x 100 box: M starts it, L draws a line, Q a quadratic and C a cubic
    /// curve through the points that follow, and every outline is closed.
    /// </summary>
    private static readonly Dictionary<string, string> Outlines = new()
    {
        ["Chamfer"] = "M 12,0 L 88,0 L 100,12 L 100,88 L 88,100 L 12,100 L 0,88 L 0,12",
        ["Hex capsule"] = "M 25,0 L 75,0 L 100,50 L 75,100 L 25,100 L 0,50",
        ["Crystal cut"] = "M 15,0 L 85,0 L 100,25 L 92,100 L 8,100 L 0,25",
        ["Leaf"] = "M 25,0 L 100,0 L 100,75 Q 100,100 75,100 L 0,100 L 0,25 Q 0,0 25,0",
        ["Reverse leaf"] = "M 0,0 L 75,0 Q 100,0 100,25 L 100,100 L 25,100 Q 0,100 0,75",
        ["Dome"] = "M 0,100 L 0,45 C 0,15 25,0 50,0 C 75,0 100,15 100,45 L 100,100",
        ["Bowl"] = "M 0,0 L 100,0 L 100,55 C 100,85 75,100 50,100 C 25,100 0,85 0,55",
        ["Pebble"] = "M 20,4 C 45,0 70,2 88,6 C 100,10 100,80 90,94 C 70,100 30,100 12,96 C 0,90 0,12 20,4",
        ["Droplet"] = "M 0,50 C 20,20 40,0 70,0 Q 100,0 100,50 Q 100,100 70,100 C 40,100 20,80 0,50",
        ["Arrow right"] = "M 0,0 L 75,0 L 100,50 L 75,100 L 0,100",
        ["Arrow left"] = "M 25,0 L 100,0 L 100,100 L 25,100 L 0,50",
        ["Shield"] = "M 0,0 L 100,0 L 100,60 Q 100,80 50,100 Q 0,80 0,60",
        ["Crown"] = "M 0,100 L 0,10 L 15,25 L 33,4 L 50,22 L 67,4 L 85,25 L 100,10 L 100,100",
        ["Lightning"] = "M 8,0 L 100,0 L 85,45 L 100,45 L 92,100 L 0,100 L 15,55 L 0,55",
        ["Ticket"] = "M 0,0 L 100,0 L 100,38 Q 88,50 100,62 L 100,100 L 0,100 L 0,62 Q 12,50 0,38",
        ["Robot"] = "M 10,10 L 45,10 L 45,0 L 55,0 L 55,10 L 90,10 L 90,35 L 100,35 L 100,70 L 90,70 L 90,100 L 10,100 L 10,70 L 0,70 L 0,35 L 10,35",
        ["Circuit"] = "M 0,15 L 15,15 L 15,0 L 60,0 L 68,8 L 100,8 L 100,85 L 85,85 L 85,100 L 40,100 L 32,92 L 0,92",
        ["Batwing"] = "M 0,0 Q 15,20 30,8 Q 40,22 50,10 Q 60,22 70,8 Q 85,20 100,0 L 100,100 L 0,100",
        ["Sawtooth"] = "M 0,0 L 100,0 L 100,100 L 90,90 L 80,100 L 70,90 L 60,100 L 50,90 L 40,100 L 30,90 L 20,100 L 10,90 L 0,100",
        ["Space pod"] = "M 25,8 L 75,8 L 88,0 L 92,14 Q 100,30 100,50 Q 100,70 92,86 L 88,100 L 75,92 L 25,92 L 12,100 L 8,86 Q 0,70 0,50 Q 0,30 8,14 L 12,0",
        ["Ribbon"] = "M 0,0 L 100,0 L 88,50 L 100,100 L 0,100 L 12,50",
        ["Diamond bevel"] = "M 20,0 L 80,0 L 100,35 L 100,65 L 80,100 L 20,100 L 0,65 L 0,35",
    };

    private readonly EffectAnimation animation;
    private string effectName = "Off";
    private bool animateEffects = true;

    public ShapeBorder()
    {
        animation = new(this, () => (double)GetValue(SpeedProperty));
        SetResourceReference(ShapeNameProperty, "DockShape");
        SetResourceReference(ChromeTrimProperty, "ChromeTrim");
        SetResourceReference(ContrastProperty, "BackgroundContrast");
        SetResourceReference(SpeedProperty, "BackgroundSpeed");
    }

    /// <summary>One of ClockOptions.Backgrounds; "Off" draws nothing.</summary>
    public string EffectName
    {
        get => effectName;
        set
        {
            effectName = value;
            animation.Run(animateEffects && effectName != "Off");
            InvalidateVisual();
        }
    }

    /// <summary>False stops the effect's animation and its timer while the dock is hidden.</summary>
    public bool AnimateEffects
    {
        get => animateEffects;
        set
        {
            animateEffects = value;
            animation.Run(animateEffects && effectName != "Off");
        }
    }

    protected override void OnRender(DrawingContext drawing)
    {
        Rect bounds = new(RenderSize);
        double thickness = BorderThickness.Left;
        double radius = CornerRadius.TopLeft;
        bool outlined = Outlines.TryGetValue((string)GetValue(ShapeNameProperty), out string? path);
        Geometry outline;
        if (outlined)
        {
            // The stroke is centred on the outline, so the outline is inset by half the stroke to
            // keep it inside the element.
            outline = Outline(path!, Inset(bounds, thickness / 2));
            drawing.DrawGeometry(Background, thickness > 0 ? new Pen(BorderBrush, thickness) : null, outline);
        }
        else
        {
            base.OnRender(drawing);
            outline = new RectangleGeometry(bounds, radius, radius);
        }
        if (effectName != "Off")
        {
            drawing.PushClip(outline);
            BackgroundEffects.Draw(drawing, effectName, bounds, animation.Phase,
                                   (double)GetValue(ContrastProperty), BackgroundEffects.Tint(this));
            drawing.Pop();
        }
        if ((bool)GetValue(ChromeTrimProperty))
        {
            double inset = thickness + 2;
            Geometry trim = outlined
                ? Outline(path!, Inset(bounds, inset))
                : new RectangleGeometry(Inset(bounds, inset), Math.Max(0, radius - inset), Math.Max(0, radius - inset));
            drawing.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(150, 255, 255, 255)), 1), trim);
        }
    }

    private static DependencyProperty Register(string name, object fallback) =>
        DependencyProperty.Register(name, fallback.GetType(), typeof(ShapeBorder),
                                    new FrameworkPropertyMetadata(fallback, FrameworkPropertyMetadataOptions.AffectsRender));

    private static Rect Inset(Rect bounds, double by) =>
        bounds.Width > 2 * by && bounds.Height > 2 * by
            ? new(bounds.X + by, bounds.Y + by, bounds.Width - 2 * by, bounds.Height - 2 * by)
            : bounds;

    /// <summary>
    /// Scales an outline from the table to the area. Along the longer side only the middle units
    /// (25 to 75) stretch and the ends keep the proportions of the shorter side, so that a chamfer
    /// stays a chamfer on a long dock. Example: in a 900 x 100 area unit 12 lies 12 px from the
    /// left and unit 50 at the centre.
    /// </summary>
    private static Geometry Outline(string path, Rect area)
    {
        static double Along(double unit, double length, double across)
        {
            if (length <= across) return unit / 100 * length;
            double end = across / 100;
            return unit <= 25 ? unit * end
                : unit >= 75 ? length - (100 - unit) * end
                : 25 * end + (unit - 25) / 50 * (length - 50 * end);
        }

        string[] tokens = path.Split(' ', ',');
        int index = 0;
        Point Take()
        {
            double x = double.Parse(tokens[index++], CultureInfo.InvariantCulture);
            double y = double.Parse(tokens[index++], CultureInfo.InvariantCulture);
            return new(area.X + Along(x, area.Width, area.Height), area.Y + Along(y, area.Height, area.Width));
        }

        StreamGeometry geometry = new();
        using (StreamGeometryContext context = geometry.Open())
        {
            while (index < tokens.Length)
            {
                switch (tokens[index++])
                {
                    case "M": context.BeginFigure(Take(), true, true); break;
                    case "L": context.LineTo(Take(), true, true); break;
                    case "Q": context.QuadraticBezierTo(Take(), Take(), true, true); break;
                    case "C": context.BezierTo(Take(), Take(), Take(), true, true); break;
                }
            }
        }
        geometry.Freeze();
        return geometry;
    }
}

/// <summary>
/// Keeps an animated background moving: the phase advances in seconds times the pace, and the
/// timer runs only while the effect is wanted and its element is loaded.
/// </summary>
internal sealed class EffectAnimation
{
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    private readonly FrameworkElement owner;
    private long lastTick;
    private bool wanted;

    public EffectAnimation(FrameworkElement owner, Func<double> pace)
    {
        this.owner = owner;
        timer.Tick += (_, _) =>
        {
            long now = Environment.TickCount64;
            Phase += (now - lastTick) / 1000.0 * pace();
            lastTick = now;
            owner.InvalidateVisual();
        };
        owner.Loaded += (_, _) => Update();
        owner.Unloaded += (_, _) => Update();
    }

    public double Phase { get; private set; }

    public void Run(bool run)
    {
        wanted = run;
        Update();
    }

    private void Update()
    {
        lastTick = Environment.TickCount64;
        timer.IsEnabled = wanted && owner.IsLoaded;
    }
}

/// <summary>
/// Draws the animated backgrounds of ClockOptions.Backgrounds, shared by the dock body and the
/// clock tile. Strength runs from 0 (nothing) to 2 (twice the normal opacity).
/// </summary>
internal static class BackgroundEffects
{
    /// <summary>The theme's accent colour, or white where the element cannot find it.</summary>
    public static Color Tint(FrameworkElement element) =>
        element.TryFindResource("Accent") is SolidColorBrush accent ? accent.Color : Colors.White;

    public static void Draw(DrawingContext drawing, string name, Rect area, double phase, double strength, Color tint)
    {
        if (strength <= 0 || area.Width <= 0 || area.Height <= 0) return;
        Brush Tinted(Color color, double opacity) =>
            new SolidColorBrush(Color.FromArgb((byte)(Math.Clamp(opacity * strength, 0, 1) * 255), color.R, color.G, color.B));

        if (name == "Aurora")
        {
            // Three translucent waves roll across the area at slightly different paces.
            for (int band = 0; band < 3; band++)
            {
                double middle = area.Top + area.Height * (0.35 + 0.18 * band);
                StreamGeometry wave = new();
                using (StreamGeometryContext context = wave.Open())
                {
                    context.BeginFigure(area.BottomLeft, true, true);
                    for (int step = 0; step <= 32; step++)
                    {
                        double turn = step / 32.0 * Math.PI * 2 * (1 + band * 0.5) + phase * (0.8 + 0.3 * band);
                        context.LineTo(new(area.Left + area.Width * step / 32, middle + Math.Sin(turn) * area.Height * 0.12), false, true);
                    }
                    context.LineTo(area.BottomRight, false, false);
                }
                drawing.DrawGeometry(Tinted(tint, 0.12), null, wave);
            }
        }
        else if (name == "Starfield")
        {
            // Each star keeps its own height and drift speed and twinkles on its own beat.
            static double Fraction(double value) => value - Math.Floor(value);
            for (int star = 0; star < 36; star++)
            {
                double drift = 0.02 + 0.03 * Fraction(star * 0.7071);
                Point centre = new(area.Left + Fraction(star * 0.618034 - phase * drift) * area.Width,
                                   area.Top + Fraction(star * 0.414214 + 0.1) * area.Height);
                double twinkle = 0.5 + 0.5 * Math.Sin(phase * 3 + star);
                double size = 0.6 + Fraction(star * 0.3183) * 1.0;
                drawing.DrawEllipse(Tinted(Colors.White, 0.2 + 0.3 * twinkle), null, centre, size, size);
            }
        }
        else if (name == "Pulse")
        {
            // Three rings grow from the centre and fade as they reach the edge.
            Point centre = new(area.Left + area.Width / 2, area.Top + area.Height / 2);
            for (int ring = 0; ring < 3; ring++)
            {
                double progress = (phase * 0.35 + ring / 3.0) % 1;
                Pen pen = new(Tinted(tint, 0.35 * (1 - progress)), 2);
                drawing.DrawEllipse(null, pen, centre, area.Width / 2 * progress, area.Height / 2 * progress * 1.2);
            }
        }
    }
}
