using System.Windows;

namespace DockLite;

public sealed class AppearanceWindow(ResourceDictionary resources, DockSettings settings, Action changed) : Window;
