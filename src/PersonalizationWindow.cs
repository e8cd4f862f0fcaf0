using System.Windows;

namespace DockLite;

public sealed class PersonalizationWindow(ResourceDictionary resources, DockSettings settings,
    IEnumerable<ThemePalette> palettes, Action<string> applyTheme, Action clockChanged) : Window
{
    public void ShowPage(bool clock) { }
    public void UpdatePreviews(DateTime now, int itemCount) { }
}
