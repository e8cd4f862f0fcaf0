using System.Windows;
using System.Windows.Input;

namespace DockLite;

public partial class AutoHideWindow : Window
{
    /// <summary>The dock's own settings; every change is written here and reported through changed.</summary>
    private readonly DockSettings settings;
    private readonly Action changed;
    private bool refreshing = true;

    public AutoHideWindow(ResourceDictionary resources, DockSettings settings, Action changed)
    {
        this.settings = settings;
        this.changed = changed;
        InitializeComponent();
        Resources.MergedDictionaries.Add(resources);
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 24);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 24);
        HideStyle.ItemsSource = MainWindow.HideStyles;
        Refresh();
    }

    /// <summary>
    /// Sets the controls from the settings again, since the dock's menus can change auto-hide
    /// while the window is closed or open.
    /// </summary>
    public void Refresh()
    {
        refreshing = true;
        AutoHide.IsChecked = settings.AutoHide;
        HideStyle.SelectedItem = settings.AutoHideStyle;
        Delay.Value = settings.AutoHideDelay;
        refreshing = false;
    }

    /// <summary>The delay slider holds 0.25 to 10 seconds, the range MainWindow.LoadSettings keeps.</summary>
    private void Setting_Changed(object sender, RoutedEventArgs e)
    {
        if (refreshing) return;
        settings.AutoHide = AutoHide.IsChecked == true;
        settings.AutoHideStyle = (string)HideStyle.SelectedItem;
        settings.AutoHideDelay = Delay.Value;
        changed();
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); e.Handled = true; }
    }

    private void Header_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Drags only from the header background or its text, so a press on the close button still
        // reaches the button.
        if (e.OriginalSource is System.Windows.Controls.TextBlock or System.Windows.Controls.Grid
            && e.LeftButton == MouseButtonState.Pressed) DragMove();
    }
}
