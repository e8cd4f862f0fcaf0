using System.Windows;
using System.Windows.Input;

namespace DockLite;

public partial class AppearanceWindow : Window
{
    /// <summary>The dock's own settings; every change is written here and reported through changed.</summary>
    private readonly DockSettings settings;
    private readonly Action changed;
    private readonly bool ready;

    public AppearanceWindow(ResourceDictionary resources, DockSettings settings, Action changed)
    {
        this.settings = settings;
        this.changed = changed;
        InitializeComponent();
        Resources.MergedDictionaries.Add(resources);
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 24);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 24);
        // The dock is never wider or taller than the work area, so the sliders stop there.
        DockWidth.Maximum = SystemParameters.WorkArea.Width;
        DockHeight.Maximum = SystemParameters.WorkArea.Height;
        Material.ItemsSource = MainWindow.Materials;
        Shape.ItemsSource = MainWindow.Shapes;
        DockBackground.ItemsSource = ClockOptions.Backgrounds;
        MediaRow.Visibility = ProductIdentity.HasMedia ? Visibility.Visible : Visibility.Collapsed;
        Scale.Value = settings.DockScale;
        (settings.VerticalLayout ? Vertical : Horizontal).IsChecked = true;
        DockWidth.Value = settings.DockWidth;
        DockHeight.Value = settings.DockHeight;
        Material.SelectedItem = settings.Material;
        Shape.SelectedItem = settings.Shape;
        DockBackground.SelectedItem = settings.DockBackground;
        Contrast.Value = settings.BackgroundContrast;
        Speed.Value = settings.BackgroundSpeed;
        ChromeTrim.IsChecked = settings.ChromeTrim;
        MediaScale.Value = settings.MediaPreviewScale;
        // Setting the controls above raises their change events; only the user's changes count.
        ready = true;
    }

    /// <summary>
    /// Writes every control back to the settings. The sliders' ranges are the ones that
    /// MainWindow.LoadSettings and ApplyAppearance enforce, so nothing is reset at the next start.
    /// </summary>
    private void Setting_Changed(object sender, RoutedEventArgs e)
    {
        if (!ready) return;
        settings.DockScale = Scale.Value;
        settings.VerticalLayout = Vertical.IsChecked == true;
        settings.DockWidth = DockWidth.Value;
        settings.DockHeight = DockHeight.Value;
        settings.Material = (string)Material.SelectedItem;
        settings.Shape = (string)Shape.SelectedItem;
        settings.DockBackground = DockBackground.SelectedItem as string ?? "Off";
        settings.BackgroundContrast = Contrast.Value;
        settings.BackgroundSpeed = Speed.Value;
        settings.ChromeTrim = ChromeTrim.IsChecked == true;
        settings.MediaPreviewScale = MediaScale.Value;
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
