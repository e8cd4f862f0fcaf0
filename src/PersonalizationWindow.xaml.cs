/*
 * Edits two groups of the dock's settings: the colour palette and the clock tile. The constructor
 * fills the palette list with one swatch row per palette, adds a Custom row last, and builds eight
 * hex fields by reflection over CustomColors. A change to a palette or a colour field goes through
 * applyTheme, and a change to a clock control goes through clockChanged. The ready flag keeps the
 * window's own assignments to its controls from counting as user edits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DockLite;

public partial class PersonalizationWindow : Window
{
    /// <summary>The custom colours' fields, in the order of ThemePalette.</summary>
    private static readonly (string Property, string Label)[] ColorFields =
    [
        ("DockTop", "Dock top"), ("DockBottom", "Dock bottom"), ("DockMiddle", "Dock middle"),
        ("TileTop", "Tile top"), ("TileBottom", "Tile bottom"), ("GlossTop", "Gloss top"),
        ("Accent", "Accent"), ("GlossBottom", "Gloss bottom"),
    ];

    /// <summary>The dock's own settings; every change is written here and reported through a callback.</summary>
    private readonly DockSettings settings;
    /// <summary>
    /// Called with a palette's Name, or with "Custom" for the user's own colours.
    /// </summary>
    private readonly Action<string> applyTheme;
    private readonly Action clockChanged;
    /// <summary>
    /// Its Tag matches settings.Theme when the custom palette is the current one. Its swatches are
    /// rebuilt after each valid colour edit.
    /// </summary>
    private readonly ListBoxItem customItem = new() { Tag = "Custom" };
    /// <summary>
    /// Also false for a moment in CustomColor_Changed, while that handler selects customItem
    /// itself.
    /// </summary>
    private bool ready;

    public PersonalizationWindow(ResourceDictionary resources, DockSettings settings, IEnumerable<ThemePalette> palettes,
                                 Action<string> applyTheme, Action clockChanged)
    {
        this.settings = settings;
        this.applyTheme = applyTheme;
        this.clockChanged = clockChanged;
        InitializeComponent();
        Resources.MergedDictionaries.Add(resources);
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 24);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 24);
        foreach (ThemePalette palette in palettes)
            PaletteList.Items.Add(new ListBoxItem { Tag = palette.Name, Content = Swatches(palette) });
        PaletteList.Items.Add(customItem);
        ShowCustomSwatches();
        // The current palette is the one marked.
        PaletteList.SelectedItem = PaletteList.Items.Cast<ListBoxItem>().FirstOrDefault(item => (string)item.Tag == settings.Theme);
        // Each name in ColorFields must be the exact name of a CustomColors property, because the
        // reflection calls below look it up by name. Text is set in the initializer before
        // TextChanged is subscribed, so the starting value raises no handler.
        foreach (var (property, label) in ColorFields)
        {
            // Where settings.CustomColors is still null, a new instance supplies Aurora's defaults
            // without storing anything in the settings.
            TextBox field = new() { Tag = property, Margin = new(0, 0, 6, 0), MaxLength = 6,
                                    Text = (string)typeof(CustomColors).GetProperty(property)!.GetValue(settings.CustomColors ?? new())! };
            field.TextChanged += CustomColor_Changed;
            StackPanel cell = new() { Margin = new(0, 0, 0, 6) };
            cell.Children.Add(new TextBlock { Text = label, FontSize = 11 });
            cell.Children.Add(field);
            CustomFields.Children.Add(cell);
        }
        Use24Hour.IsChecked = settings.Clock.Use24Hour;
        ShowSeconds.IsChecked = settings.Clock.ShowSeconds;
        ShowDate.IsChecked = settings.Clock.ShowDate;
        ClockBackground.ItemsSource = ClockOptions.Backgrounds;
        ClockBackground.SelectedItem = settings.Clock.Background;
        // Setting the controls above raises their change events; only the user's changes count.
        ready = true;
    }

    /// <summary>Switches to the clock page or the palette page, also while the window is open.</summary>
    public void ShowPage(bool clock) => Pages.SelectedIndex = clock ? 1 : 0;

    /// <summary>Keeps the clock preview current with the dock's clock settings.</summary>
    public void UpdatePreviews(DateTime now, int itemCount) => Preview.Update(settings.Clock, now, itemCount);

    private static StackPanel Swatches(ThemePalette palette)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = palette.Name, Width = 130, VerticalAlignment = VerticalAlignment.Center });
        // DockMiddle is placed between DockTop and DockBottom, so the row reads from the dock's
        // top to its bottom rather than in ThemePalette's order.
        foreach (string hex in new[] { palette.DockTop, palette.DockMiddle, palette.DockBottom, palette.TileTop,
                                       palette.TileBottom, palette.GlossTop, palette.Accent, palette.GlossBottom })
        {
            row.Children.Add(new Rectangle
            {
                Width = 18, Height = 18, Margin = new(1), Stroke = Brushes.Gray, StrokeThickness = 0.5,
                Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#" + hex)),
            });
        }
        return row;
    }

    /// <summary>
    /// Palette() swaps an invalid stored colour for its default, so the custom row always has six
    /// hex digits to convert.
    /// </summary>
    private void ShowCustomSwatches() => customItem.Content = Swatches((settings.CustomColors ?? new()).Palette());

    private void Palette_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The ready check keeps the constructor's selection of the current palette from applying
        // it a second time.
        if (ready && PaletteList.SelectedItem is ListBoxItem { Tag: string name }) applyTheme(name);
    }

    /// <summary>
    /// A field that does not hold six hex digits is marked and not applied; a valid one is saved in
    /// the custom colours, which then become the dock's palette.
    /// </summary>
    private void CustomColor_Changed(object sender, TextChangedEventArgs e)
    {
        // The Tag holds the CustomColors property name that the constructor gave the field.
        if (!ready || sender is not TextBox { Tag: string property } field) return;
        if (!CustomColors.IsHex(field.Text))
        {
            field.BorderBrush = Brushes.Red;
            field.ToolTip = "Enter six hex digits, such as 55C6E1.";
            return;
        }
        field.ClearValue(BorderBrushProperty);
        field.ClearValue(ToolTipProperty);
        // The ??= creates the custom colours on the first valid edit. The other seven colours keep
        // Aurora's defaults; for example, typing FF0000 into Accent changes only Accent.
        typeof(CustomColors).GetProperty(property)!.SetValue(settings.CustomColors ??= new(), field.Text);
        ShowCustomSwatches();
        // With ready lowered, selecting customItem does not call applyTheme through
        // Palette_SelectionChanged. The explicit call below then applies the palette exactly once,
        // even when customItem was already selected and no selection event is raised.
        ready = false;
        PaletteList.SelectedItem = customItem;
        ready = true;
        applyTheme("Custom");
    }

    private void Clock_Changed(object sender, RoutedEventArgs e)
    {
        if (!ready) return;
        settings.Clock.Use24Hour = Use24Hour.IsChecked == true;
        settings.Clock.ShowSeconds = ShowSeconds.IsChecked == true;
        settings.Clock.ShowDate = ShowDate.IsChecked == true;
        // The list holds the strings of ClockOptions.Backgrounds.
        settings.Clock.Background = (string)ClockBackground.SelectedItem;
        // The preview tile is not redrawn here; it catches up when UpdatePreviews is next called.
        clockChanged();
    }

    private void Pages_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes inside the pages bubble up to here too.
        if (ReferenceEquals(e.OriginalSource, Pages)) PageTitle.Text = Pages.SelectedIndex == 1 ? "Clock settings" : "Color palette";
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); e.Handled = true; }
    }

    private void Header_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press on a header button has a different original source, so it does not start a drag.
        if (e.OriginalSource is TextBlock or Grid && e.LeftButton == MouseButtonState.Pressed) DragMove();
    }
}
