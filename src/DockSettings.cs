namespace DockLite;

/// <summary>A docked shortcut: the label on its tile and the file or folder that it opens.</summary>
public sealed record DockItem(string DisplayName, string Path);

/// <summary>
/// Everything settings.json holds. A member that the file leaves out keeps its default here, and
/// MainWindow.LoadSettings brings a value that is out of range back into range.
/// </summary>
public sealed class DockSettings
{
    public List<DockItem> Items { get; set; } = [];
    public string Theme { get; set; } = "Aurora";
    public ClockSettings Clock { get; set; } = new();
    /// <summary>Null until the "Custom" palette is first used.</summary>
    public CustomColors? CustomColors { get; set; }
    public bool Topmost { get; set; } = true;
    public bool AutoHide { get; set; }
    public string AutoHideStyle { get; set; } = "Dim";
    public double AutoHideDelay { get; set; } = 0.85;
    public bool SnapToEdges { get; set; } = true;
    public bool CheckForUpdatesAutomatically { get; set; } = true;
    /// <summary>Null until the dock has been placed once.</summary>
    public double? Left { get; set; }
    public double? Top { get; set; }
    public bool VerticalLayout { get; set; }
    public double DockScale { get; set; } = 1;
    /// <summary>0 sizes the dock to its content.</summary>
    public double DockWidth { get; set; }
    public double DockHeight { get; set; }
    public string Material { get; set; } = "Glossy";
    public string Shape { get; set; } = "Rounded";
    public string DockBackground { get; set; } = "Off";
    public double BackgroundContrast { get; set; } = 1;
    public double BackgroundSpeed { get; set; } = 1;
    public bool ChromeTrim { get; set; }
    public double MediaPreviewScale { get; set; } = 1;
}

/// <summary>
/// The eight colours of a palette as six hex digits each (RRGGBB), in the order of MainWindow's
/// Themes table.
/// </summary>
public sealed record ThemePalette(string Name, string DockTop, string DockBottom, string DockMiddle,
                                  string TileTop, string TileBottom, string GlossTop, string Accent,
                                  string GlossBottom);

/// <summary>The user's own palette, which starts out as Aurora's colours.</summary>
public sealed class CustomColors
{
    public string DockTop { get; set; } = "182D39";
    public string DockBottom { get; set; } = "081218";
    public string DockMiddle { get; set; } = "10232D";
    public string TileTop { get; set; } = "466B7B";
    public string TileBottom { get; set; } = "0A151B";
    public string GlossTop { get; set; } = "E8FBFF";
    public string Accent { get; set; } = "55C6E1";
    public string GlossBottom { get; set; } = "40DFFF";

    /// <summary>True for exactly six hex digits, the only form MainWindow's ColorFromHex reads.</summary>
    public static bool IsHex(string? value) => value is { Length: 6 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// The palette named "Custom", with each colour that is not six hex digits replaced by its
    /// default. Example: a DockTop of "#12345" gives Aurora's "182D39".
    /// </summary>
    public ThemePalette Palette()
    {
        CustomColors defaults = new();
        static string Valid(string value, string fallback) => IsHex(value) ? value : fallback;
        return new("Custom", Valid(DockTop, defaults.DockTop), Valid(DockBottom, defaults.DockBottom),
                   Valid(DockMiddle, defaults.DockMiddle), Valid(TileTop, defaults.TileTop),
                   Valid(TileBottom, defaults.TileBottom), Valid(GlossTop, defaults.GlossTop),
                   Valid(Accent, defaults.Accent), Valid(GlossBottom, defaults.GlossBottom));
    }
}

/// <summary>What the clock tile shows and the animated background behind it.</summary>
public sealed class ClockSettings
{
    public bool Use24Hour { get; set; }
    public bool ShowSeconds { get; set; }
    public bool ShowDate { get; set; } = true;
    public string Background { get; set; } = "Off";

    /// <summary>Puts back the default for a value that settings.json holds out of range.</summary>
    public void Normalize()
    {
        if (!ClockOptions.Backgrounds.Contains(Background)) Background = "Off";
    }
}

public static class ClockOptions
{
    /// <summary>"Off" draws nothing; each other name is an animated background.</summary>
    public static readonly string[] Backgrounds = ["Off", "Aurora", "Starfield", "Pulse"];
}

/// <summary>The edition: its name and whether it has the DockWave media tile.</summary>
public static class ProductIdentity
{
    public const string Name = "DockLite Ultimate";
    public static readonly bool HasMedia = true;
}
