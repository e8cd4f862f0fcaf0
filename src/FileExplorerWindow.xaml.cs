using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace DockLite;

/// <summary>
/// The Desktop tile's file browser: one folder at a time, its entries grouped as the dock's
/// desktop list groups them and sorted by name within each group.
/// </summary>
public partial class FileExplorerWindow : Window
{
    private static readonly string[] Groups = ["Folders", "Applications", "Images", "Documents", "Other"];
    private readonly ObservableCollection<DesktopEntry> entries = [];
    private string folder = string.Empty;

    /// <summary>Starts in the folder given, or on the Desktop where that is null.</summary>
    public FileExplorerWindow(ResourceDictionary resources, string? folder)
    {
        InitializeComponent();
        Resources.MergedDictionaries.Add(resources);
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 24);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 24);
        ICollectionView view = CollectionViewSource.GetDefaultView(entries);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DesktopEntry.Type)));
        Entries.ItemsSource = view;
        ShowFolder(folder ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
    }

    /// <summary>A folder that cannot be read shows why in the window and lists nothing.</summary>
    private void ShowFolder(string path)
    {
        folder = path;
        PathText.Text = path;
        UpButton.IsEnabled = Directory.GetParent(path) is not null;
        Message.Visibility = Visibility.Collapsed;
        entries.Clear();
        List<DesktopEntry> found = [];
        try
        {
            foreach (string entry in Directory.EnumerateFileSystemEntries(path))
            {
                // An entry that vanishes or cannot be read while listing is left out, as in the
                // dock's desktop list.
                try
                {
                    bool isFolder = Directory.Exists(entry);
                    string name = isFolder ? new DirectoryInfo(entry).Name : Path.GetFileNameWithoutExtension(entry);
                    found.Add(new(name, entry, MainWindow.TypeFor(entry, isFolder),
                                  MainWindow.ThumbnailFor(entry) ?? ShellIcon.Get(entry)));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Message.Text = "DockLite cannot read this folder. " + ex.Message + " Choose Up to go back.";
            Message.Visibility = Visibility.Visible;
            return;
        }
        foreach (DesktopEntry entry in found.OrderBy(entry => Array.IndexOf(Groups, entry.Type))
                     .ThenBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase))
            entries.Add(entry);
    }

    /// <summary>Opens a folder in place and a file with its default program.</summary>
    private void OpenSelected()
    {
        if (Entries.SelectedItem is not DesktopEntry entry) return;
        if (entry.Type == "Folders") ShowFolder(entry.Path);
        else MainWindow.OpenPath(entry.Name, entry.Path);
    }

    private void Up_Click(object sender, RoutedEventArgs e)
    {
        if (Directory.GetParent(folder) is { } parent) ShowFolder(parent.FullName);
    }

    private void Entries_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelected();

    private void Entries_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        OpenSelected();
        e.Handled = true;
    }
}
