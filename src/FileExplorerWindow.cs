using System.Windows;

namespace DockLite;

public sealed class FileExplorerWindow(ResourceDictionary resources, string? folder) : Window;
