/*
 * Shows the state of an UpdateController and passes button clicks to it. Refresh reads the
 * controller's status, release, busy, availability, installer path, installing and progress values
 * and reruns on each Changed event. It subscribes in the constructor and unsubscribes on Closed,
 * so a closed window stops being updated. The automatic-updates box reports changes through the
 * changeAutomatic callback, and SetAutomatic lets the caller push a value back.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace DockLite;

public partial class UpdatesWindow : Window
{
    private readonly UpdateController updates;
    private readonly Action<bool> changeAutomatic;

    public UpdatesWindow(ResourceDictionary resources, UpdateController updates, bool automatic,
                         Action<bool> changeAutomatic)
    {
        this.updates = updates;
        this.changeAutomatic = changeAutomatic;
        InitializeComponent();
        Resources.MergedDictionaries.Add(resources);
        // The designed size is capped to the work area less 24 pixels, so on a small screen the
        // window still fits with a margin, while a larger screen keeps the designed size.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 24);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 24);
        InstalledVersion.Text = "Installed version " + DockUpdates.CurrentVersion;
        Automatic.IsChecked = automatic;
        updates.Changed += Refresh;
        Closed += (_, _) => updates.Changed -= Refresh;
        Refresh();
    }

    public void SetAutomatic(bool enabled) => Automatic.IsChecked = enabled;

    private void Refresh()
    {
        StatusText.Text = updates.Status;
        // Size is shown in mebibytes: 15,728,640 bytes divided by 1,048,576 gives "15.0 MB".
        ReleaseText.Text = updates.Release is { } release
            ? $"Published version {release.Version} · {release.Size / 1_048_576.0:F1} MB\n\n{release.Notes}"
            : "Release notes will appear here after a successful check.";
        CheckButton.IsEnabled = !updates.Busy;
        DownloadButton.IsEnabled = !updates.Busy && updates.UpdateAvailable;
        // Install stays disabled until the controller reports an installer path, as well as an
        // available update and no work in progress.
        InstallButton.IsEnabled = !updates.Busy && updates.UpdateAvailable && updates.InstallerPath != null;
        // Cancel is hidden while installing, so only a running check or download can be cancelled
        // here.
        CancelButton.Visibility = updates.Busy && !updates.Installing ? Visibility.Visible : Visibility.Collapsed;
        // The bar stays visible after work ends while Progress is above zero, so a finished
        // download keeps showing its bar.
        DownloadProgress.Visibility = updates.Busy || updates.Progress > 0 ? Visibility.Visible : Visibility.Collapsed;
        DownloadProgress.Value = updates.Progress;
    }

    private async void Check_Click(object sender, RoutedEventArgs e) => await updates.CheckAsync();
    private async void Download_Click(object sender, RoutedEventArgs e) => await updates.DownloadAsync();

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Install the verified update now? Windows will ask for permission, then " +
                "DockLite will close and automatically reopen after a successful update. Your shortcuts and " +
                "settings are kept. Your PC will not restart.", "Update DockLite",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // The owner closes only when InstallAsync returns true; a declined prompt or a failed
        // install leaves both windows open.
        if (await updates.InstallAsync()) Owner.Close();
    }

    /// <summary>
    /// IsChecked is nullable, and comparing with true turns null into false.
    /// </summary>
    private void Automatic_Click(object sender, RoutedEventArgs e) => changeAutomatic(Automatic.IsChecked == true);
    private void Cancel_Click(object sender, RoutedEventArgs e) => updates.Cancel();
    private void Done_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); e.Handled = true; }
    }

    private void Header_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Dragging starts only when the press lands directly on a TextBlock or Grid, so buttons
        // and other controls in the header keep their own mouse behavior.
        if (e.OriginalSource is System.Windows.Controls.TextBlock or System.Windows.Controls.Grid
            && e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void Website_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://www.maker.example/my-apps") { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // When the shell cannot open a browser, the address goes into the status text instead.
            StatusText.Text = "Open https://www.maker.example/my-apps in your browser.";
        }
    }
}
