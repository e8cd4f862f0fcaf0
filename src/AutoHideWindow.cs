using System.Windows;

namespace DockLite;

public sealed class AutoHideWindow(ResourceDictionary resources, DockSettings settings, Action changed) : Window
{
    public void Refresh() { }
}
