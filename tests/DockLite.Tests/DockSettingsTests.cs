/*
 * Checks that settings read from JSON or set in code are brought back into range: an unknown clock
 * background is reset, malformed custom colours are replaced, and a round trip also reads the
 * older bare list of items.
 */
using System.Text.Json;

namespace DockLite.Tests;

public sealed class DockSettingsTests
{
    [Fact]
    public void ClockNormalizeResetsAnUnknownBackground()
    {
        var clock = JsonSerializer.Deserialize<ClockSettings>("""{"Background":"Lava","ShowSeconds":true}""")!;

        clock.Normalize();

        Assert.Equal("Off", clock.Background);
        Assert.True(clock.ShowSeconds);
    }

    [Fact]
    public void CustomPaletteReplacesColoursThatAreNotSixHexDigits()
    {
        // #12345 has five digits and GGGGGG is not hex, so both are replaced; a0b1c2 is valid and
        // is kept with its lower case as written.
        var colors = new CustomColors { DockTop = "#12345", Accent = "GGGGGG", GlossBottom = "a0b1c2" };

        ThemePalette palette = colors.Palette();

        Assert.Equal("Custom", palette.Name);
        Assert.Equal("182D39", palette.DockTop);
        Assert.Equal("55C6E1", palette.Accent);
        Assert.Equal("a0b1c2", palette.GlossBottom);
    }

    [Fact]
    public void SettingsRoundTripThroughJson()
    {
        var settings = new DockSettings { Items = [new("Docs", @"C:\Docs")], Left = 40 };

        var read = JsonSerializer.Deserialize<DockSettings>(JsonSerializer.Serialize(settings))!;
        var legacy = JsonSerializer.Deserialize<List<DockItem>>("""[{"DisplayName":"Docs","Path":"C:\\Docs"}]""")!;

        Assert.Equal(settings.Items, read.Items);
        Assert.Equal(settings.Items, legacy);
        Assert.Equal(40, read.Left);
        Assert.Null(read.Top);
    }
}
