/*
 * Runs the main dock window: it loads and normalises the JSON settings, fills the shortcut
 * collection, applies the theme and appearance, and positions itself in the work area once loaded.
 * Edits to shortcuts or options all go through ScheduleSave, a 450 ms debounce that ends in
 * SaveSettings. Auto-hide works through autoHideTimer: pointer leave starts it, HideDockIfAllowed
 * rechecks every blocking condition, BeginAutoHide dims, fades or slides the body, and ShowDock
 * with RestoreHiddenDock reverses it, with hideGeneration discarding stale animation callbacks.
 * Two copies of the settings menu, one for the settings button and one for the tray icon, are kept
 * in step by tag in SyncMenuChecks. An optional media tile starts a companion process and polls it
 * over a named pipe with length-prefixed JSON.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using ListBox = System.Windows.Controls.ListBox;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;

namespace DockLite;

public partial class MainWindow : Window
{
    private AppearanceWindow? appearanceWindow;
    private Window? revealTab;
    private AutoHideWindow? autoHideWindow;
    /// <summary>
    /// Incremented by every hide, restore and close; an animation callback compares the value it
    /// captured against it and does nothing once another hide or restore has happened.
    /// </summary>
    private int hideGeneration;
    /// <summary>
    /// Environment.TickCount64 of the last edge scroll during a drag, used to limit those scrolls
    /// to one every 90 ms.
    /// </summary>
    private long lastDragScroll;
    /// <summary>
    /// True only while DoDragDrop is running for a shortcut; it blocks auto-hide and keeps
    /// draggedItem from being cleared mid-drag.
    /// </summary>
    private bool shortcutDragActive;
    /// <summary>
    /// True while the modal file picker from Add_Click is open, so the dock does not hide behind
    /// the dialog.
    /// </summary>
    private bool shortcutPickerOpen;
    /// <summary>
    /// Null until the first ApplyDockDirection call, which guarantees that call rebuilds the items
    /// panel and scroll grid; after that it holds the orientation last built.
    /// </summary>
    private bool? appliedVertical;
    /// <summary>
    /// Set during a connection attempt so repeated clicks while ConnectAsync is pending do not
    /// start more companion processes.
    /// </summary>
    private bool mediaConnecting;
    /// <summary>
    /// Cancelled when the window closes, which ends a pending connect, the poll loop and its
    /// delays.
    /// </summary>
    private readonly CancellationTokenSource mediaLifetime = new();
    /// <summary>
    /// The live pipe; the poll loop's finally clears it only if it still refers to the pipe that
    /// loop owned, so a newer connection is left alone.
    /// </summary>
    private NamedPipeClientStream? mediaPipe;
    /// <summary>
    /// Commands waiting for the poll loop, which sends one per round trip; MediaCommand caps the
    /// queue at 12 and drops extra clicks.
    /// </summary>
    private readonly ConcurrentQueue<string> mediaCommands = new();
    private Image? mediaPreview;
    private TextBlock? mediaLabel;
    private StackPanel? mediaTile;
    private StackPanel? mediaControlButtons;
    /// <summary>
    /// Bytes of the preview image last decoded, so an unchanged preview is not decoded again every
    /// poll; reset to empty on each new connection.
    /// </summary>
    private byte[] lastMediaPreview = [];
    /// <summary>
    /// Valid material names; LoadSettings replaces any other value with "Glossy", and
    /// ApplyAppearance gives every name except "Glossy" its own gradient branch.
    /// </summary>
    public static readonly string[] Materials = ["Glossy", "Glass", "Crystal", "Brushed metal", "Metallic", "Matte"];
    /// <summary>
    /// Valid shape names; LoadSettings falls back to "Rounded" and ApplyAppearance publishes the
    /// name as the DockShape resource, but only "Pill", "Square" and "Soft square" get their own
    /// corner radii.
    /// </summary>
    public static readonly string[] Shapes =
    [
        "Rounded", "Pill", "Square", "Soft square", "Chamfer", "Hex capsule", "Crystal cut", "Leaf", "Reverse leaf",
        "Dome", "Bowl", "Pebble", "Droplet", "Arrow right", "Arrow left", "Shield", "Crown", "Lightning", "Ticket",
        "Robot", "Circuit", "Batwing", "Sawtooth", "Space pod", "Ribbon", "Diamond bevel",
    ];
    /// <summary>
    /// "Dim" only lowers window opacity; the other two fade the body out, and "Drawer" also slides
    /// it toward the nearer screen edge.
    /// </summary>
    public static readonly string[] HideStyles = ["Dim", "Fade out", "Drawer"];

    /// <summary>
    /// Built-in palettes keyed by the exact menu and settings name (ordinal, so case must match);
    /// each entry holds a name and eight colours in the six hex-digit form that ColorFromHex reads,
    /// and ResolvePalette falls back to "Aurora" for unknown names.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ThemePalette> Themes =
        new Dictionary<string, ThemePalette>(StringComparer.Ordinal)
        {
            ["Amethyst"] = new("Amethyst", "362050", "10121B", "362050", "362050", "131725", "F8F7FF", "AA77E8", "AA77E8"),
            ["Aquamarine"] = new("Aquamarine", "103B43", "10121B", "103B43", "103B43", "131725", "F8F7FF", "5FE5E2", "5FE5E2"),
            ["Cobalt"] = new("Cobalt", "142D57", "10121B", "142D57", "142D57", "131725", "F8F7FF", "6AABFF", "6AABFF"),
            ["Cherry"] = new("Cherry", "4B182B", "10121B", "4B182B", "4B182B", "131725", "F8F7FF", "FF688D", "FF688D"),
            ["Champagne"] = new("Champagne", "45392A", "10121B", "45392A", "45392A", "131725", "F8F7FF", "F1D6A6", "F1D6A6"),
            ["Jade"] = new("Jade", "143B2F", "10121B", "143B2F", "143B2F", "131725", "F8F7FF", "77DDB0", "77DDB0"),
            ["Lavender"] = new("Lavender", "322743", "10121B", "322743", "322743", "131725", "F8F7FF", "C8ADFF", "C8ADFF"),
            ["Peach"] = new("Peach", "4C2C28", "10121B", "4C2C28", "4C2C28", "131725", "F8F7FF", "FFB395", "FFB395"),
            ["Periwinkle"] = new("Periwinkle", "252D4B", "10121B", "252D4B", "252D4B", "131725", "F8F7FF", "A5B7FF", "A5B7FF"),
            ["Ruby"] = new("Ruby", "421522", "10121B", "421522", "421522", "131725", "F8F7FF", "E95372", "E95372"),
            ["Seafoam"] = new("Seafoam", "1D3834", "10121B", "1D3834", "1D3834", "131725", "F8F7FF", "A0EDCB", "A0EDCB"),
            ["Midnight Gold"] = new("Midnight Gold", "202431", "10121B", "202431", "202431", "131725", "F8F7FF", "E9C45F", "E9C45F"),
            ["Aurora"] = new("Aurora", "182D39", "081218", "10232D", "466B7B", "0A151B", "E8FBFF", "55C6E1", "40DFFF"),
            ["Neon Ocean"] = new("Neon Ocean", "063446", "020E15", "082B39", "14728A", "041A24", "A8FBFF", "27DDFE", "00E5FF"),
            ["Arctic Glass"] = new("Arctic Glass", "28404D", "0F1C25", "243B48", "8AB8C6", "19313C", "FFFFFF", "A4E9FA", "C4F5FF"),
            ["Sapphire"] = new("Sapphire", "172C62", "070D27", "142854", "365FC1", "0B1640", "D8E9FF", "5C91FF", "5390FF"),
            ["Electric Violet"] = new("Electric Violet", "332260", "100B29", "2A1953", "724DC6", "1D1045", "F3E8FF", "AC75FF", "B474FF"),
            ["Cyberpunk"] = new("Cyberpunk", "2E143E", "120818", "311237", "9B237C", "250D36", "FFF0FF", "FF4FC8", "FF30BC"),
            ["Magenta Pulse"] = new("Magenta Pulse", "48102F", "190710", "3C0B27", "B52574", "270A1F", "FFE5F7", "FF59AE", "FF35A3"),
            ["Rose Quartz"] = new("Rose Quartz", "4B293D", "1D111A", "3C1E30", "B06D8A", "2C1723", "FFF0F5", "F4A8C5", "F49FC3"),
            ["Crimson Steel"] = new("Crimson Steel", "421720", "16080B", "35121A", "9F3647", "270D12", "FFE8EC", "ED6678", "F04C61"),
            ["Sunset"] = new("Sunset", "52251A", "190C08", "422013", "B85C31", "30130B", "FFF1DF", "FF9B54", "FF8546"),
            ["Ember"] = new("Ember", "4A1B0D", "1C0903", "3D170A", "AA4820", "2A1007", "FFF0DF", "FF7C32", "FF6B1A"),
            ["Copper"] = new("Copper", "493023", "18100B", "3A251B", "987052", "291A12", "FFF0E4", "DCA878", "DA9B61"),
            ["Gold Rush"] = new("Gold Rush", "4B3A0E", "191304", "3D2E09", "A58A20", "2B2106", "FFF8DE", "F2D153", "ECCD2C"),
            ["Lime Circuit"] = new("Lime Circuit", "263C12", "0D1705", "21320D", "6F9E27", "152209", "F1FFE0", "B7F34F", "A8FF24"),
            ["Emerald"] = new("Emerald", "123C2A", "05170F", "103223", "278B61", "0A2518", "E1FFEF", "56DB9A", "38E68B"),
            ["Forest Night"] = new("Forest Night", "1E3423", "09130B", "17291B", "527E43", "101E13", "E8F8E4", "9ACB82", "85C86B"),
            ["Teal Current"] = new("Teal Current", "123C3E", "051718", "0E3233", "238B88", "092728", "DFFFFF", "55D8D0", "36D8CE"),
            ["Slate"] = new("Slate", "33414A", "12191E", "29343B", "657B88", "1B252B", "F0F7FA", "A8C0CA", "A7C3CF"),
            ["Graphite"] = new("Graphite", "363636", "111111", "2B2B2B", "6C6C6C", "1C1C1C", "FFFFFF", "B7B7B7", "D0D0D0"),
            ["Mono Ice"] = new("Mono Ice", "34424A", "101417", "2A353B", "778D99", "182126", "FFFFFF", "D9EEF7", "F1FBFF"),
        };

    /// <summary>
    /// Shortcuts shown in the dock; every change, including reorders from dragging, refreshes the
    /// clock and schedules a save through the handler attached in the constructor.
    /// </summary>
    public ObservableCollection<DockItem> Items { get; } = [];
    public ObservableCollection<DesktopEntry> DesktopItems { get; } = [];
    /// <summary>
    /// Default view over DesktopItems, grouped by the Type category that TypeFor assigns.
    /// </summary>
    public ICollectionView DesktopItemsView { get; }

    /// <summary>
    /// Kept under the roaming application-data folder unless the constructor is given a settings
    /// directory.
    /// </summary>
    private readonly string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DockLiteUltimate", "settings.json");
    /// <summary>
    /// Read only when settings.json does not exist, to carry a plain list of shortcuts over into
    /// the full settings.
    /// </summary>
    private readonly string legacyItemsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DockLiteUltimate", "items.json");
    private readonly DispatcherTimer clockTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Restarted by each ScheduleSave, so a burst of changes leads to a single save 450 ms after
    /// the last one.
    /// </summary>
    private readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromMilliseconds(450) };
    /// <summary>
    /// Its interval is replaced with the saved auto-hide delay in LoadSettings and whenever the
    /// auto-hide window reports a change.
    /// </summary>
    private readonly DispatcherTimer autoHideTimer = new() { Interval = TimeSpan.FromMilliseconds(850) };
    /// <summary>
    /// The first tick comes 30 seconds after it starts; the tick handler then stretches the
    /// interval to 12 hours.
    /// </summary>
    private readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly UpdateController updates;
    private readonly bool startUpdateChecks;
    private UpdatesWindow? updatesWindow;
    private string? notifiedVersion;
    /// <summary>
    /// Replaced in the constructor by the registration's real state and read again each time a dock
    /// menu opens.
    /// </summary>
    private StartupState startupState = new(false, false, "Checking Windows startup…");
    /// <summary>
    /// Menus opened through DockMenu_Opened; any that is still open keeps the dock from
    /// auto-hiding.
    /// </summary>
    private readonly HashSet<ContextMenu> openMenus = [];
    private Forms.NotifyIcon? trayIcon;
    private ContextMenu? trayMenu;
    private PersonalizationWindow? personalizationWindow;
    private readonly IStartupRegistration startupRegistration;
    /// <summary>
    /// Shortcut pressed with the left button; becomes the drag payload once the pointer moves past
    /// the system drag distance.
    /// </summary>
    private DockItem? draggedItem;
    private Point dragStart;
    /// <summary>
    /// Replaced by LoadSettings and then updated in place by every option handler and child window,
    /// which all share this instance.
    /// </summary>
    private DockSettings settings = new();
    /// <summary>
    /// False until Window_Loaded has positioned the dock, and again after close; it gates saves,
    /// child windows, snapping and re-clamping so none of them act on an unplaced or closing
    /// window.
    /// </summary>
    private bool hasLoaded;
    /// <summary>
    /// Re-entrancy guard, since setting Left or Top inside SnapToScreenEdge raises LocationChanged,
    /// which calls it again.
    /// </summary>
    private bool isSnapping;
    private bool isAutoHidden;
    /// <summary>
    /// False until the pointer first enters the dock, so the dock never hides before the user has
    /// hovered it.
    /// </summary>
    private bool autoHideArmed;
    private FileExplorerWindow? fileExplorerWindow;

    /// <summary>
    /// Default construction registers the running executable's path with the run and approval keys
    /// that WindowsStartupRegistration defines.
    /// </summary>
    public MainWindow() : this(new WindowsStartupRegistration(
            Environment.ProcessPath ?? string.Empty,
            WindowsStartupRegistration.RunKey,
            WindowsStartupRegistration.ApprovalKey,
            null))
    {
    }

    /// <summary>
    /// Order matters here: the settings paths are fixed before LoadSettings, InitializeComponent
    /// must create DockBody before the media tile is added to it, and settings must load before
    /// ApplyTheme and the menus read them.
    /// </summary>
    public MainWindow(IStartupRegistration startupRegistration, UpdateController? updates = null,
        bool startUpdateChecks = true, string? settingsDirectory = null)
    {
        // Without an injected controller a default one is built with null arguments.
        this.updates = updates ?? new(null, null);
        if (settingsDirectory is not null)
        {
            settingsPath = Path.Combine(settingsDirectory, "settings.json");
            legacyItemsPath = Path.Combine(settingsDirectory, "items.json");
        }
        this.startUpdateChecks = startUpdateChecks;
        this.startupRegistration = startupRegistration;
        // Reads Windows startup state once up front so the first menu built below shows the right
        // check.
        startupState = startupRegistration.Read();
        InitializeComponent();
        Title = ProductIdentity.Name;
        InitializeMediaTile();
        // Grouping by type lets the desktop list show its entries in separate type sections.
        DesktopItemsView = CollectionViewSource.GetDefaultView(DesktopItems);
        DesktopItemsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DesktopEntry.Type)));
        DataContext = this;
        LoadSettings();
        // ApplyTheme also runs ApplyAppearance; before load it does not move the window because
        // hasLoaded is still false.
        ApplyTheme(settings.Theme);
        // The button menu and the tray menu are separate instances from the same builder, which is
        // why SyncSettingsMenus updates both.
        SettingsButton.ContextMenu = CreateSettingsMenu();

        // Subscribed after LoadSettings has filled Items, so the initial shortcuts do not trigger
        // a save or scroll.
        Items.CollectionChanged += (_, change) =>
        {
            UpdateClockDisplay();
            ScheduleSave();
            if (hasLoaded && change.Action == NotifyCollectionChangedAction.Add)
                Dispatcher.BeginInvoke(() => ScrollShortcuts(ShortcutExtent), DispatcherPriority.Loaded);
        };
        // The timer is stopped first so it fires once per scheduled save.
        saveTimer.Tick += (_, _) => { saveTimer.Stop(); SaveSettings(); };
        autoHideTimer.Tick += (_, _) => HideDockIfAllowed();
        clockTimer.Tick += (_, _) => UpdateClockDisplay();
        clockTimer.Start();
        UpdateClockDisplay();
        // If the tray icon cannot be created the window is shown in the taskbar instead, so it can
        // still be reached when hidden.
        try { InitializeTrayIcon(); } catch { ShowInTaskbar = true; }
        // Runs after the tray icon exists so the balloon-click handler can be attached to it.
        InitializeUpdates();
    }

    /// <summary>
    /// Creates the notification-area icon with its own settings menu; its events are WinForms
    /// events, so each handler goes through Dispatcher.Invoke to reach the WPF window.
    /// </summary>
    private void InitializeTrayIcon()
    {
        trayMenu = CreateSettingsMenu();
        trayIcon = new()
        {
            Icon = Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? string.Empty) ?? Drawing.SystemIcons.Application,
            Text = $"{ProductIdentity.Name} — shortcut dock",
            Visible = true,
        };
        trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(ShowAndActivate);
        trayIcon.MouseUp += (_, point) =>
        {
            if (point.Button == Forms.MouseButtons.Right)
                Dispatcher.Invoke(ShowTrayMenu);
        };
    }

    /// <summary>
    /// Builds one settings menu; the window's resource dictionary is merged in so the menu picks up
    /// the theme brushes that ApplyTheme later replaces.
    /// </summary>
    private ContextMenu CreateSettingsMenu()
    {
        var menu = new ContextMenu();
        menu.Resources.MergedDictionaries.Add(Resources);
        menu.Style = (Style)Resources[typeof(ContextMenu)];
        // Items given a tag become checkable and are found again by that tag in SyncMenuChecks;
        // untagged items are plain commands.
        void Item(string header, RoutedEventHandler handler, string? tag = null)
        {
            var item = new MenuItem { Header = header, Tag = tag, IsCheckable = tag is not null };
            item.Click += handler;
            menu.Items.Add(item);
        }

        Item("Show " + ProductIdentity.Name, (_, _) => ShowAndActivate());
        menu.Items.Add(new Separator());
        Item("Always on top", Topmost_Click, "_topmost");
        Item("Auto-hide when pointer leaves", AutoHide_Click, "_autohide");
        AddHideOptions(menu);
        Item("Snap to screen edges", EdgeSnap_Click, "_snap");
        Item("Start DockLite when I sign in", Startup_Click, "_startup");
        // Windows are opened through the dispatcher so they appear after the menu click has
        // finished processing.
        Item("Color palette…", (_, _) => QueuePersonalization(false));
        Item("Size, materials & shapes…",
            (_, _) => Dispatcher.BeginInvoke(OpenAppearance));
        Item("Clock settings…", (_, _) => QueuePersonalization(true));
        menu.Items.Add(new Separator());
        Item("Automatically check for updates",
            (sender, _) => SetAutomaticUpdates(((MenuItem)sender).IsChecked), "_autoUpdates");
        Item("Updates…", (_, _) => Dispatcher.BeginInvoke(OpenUpdates));
        ((MenuItem)menu.Items[^1]).Tag = "_updates";
        menu.Items.Add(new Separator());
        Item("Open settings folder", OpenSettings_Click);
        Item("Reset shortcuts…", Reset_Click);
        Item("Support on PayPal", Support_Click);
        Item("About " + ProductIdentity.Name, About_Click);
        Item("Exit " + ProductIdentity.Name, Exit_Click);
        SyncMenuChecks(menu);
        return menu;
    }

    /// <summary>
    /// Keeps a single appearance window; its change callback reshows the dock, reapplies the
    /// appearance and schedules a save, and closing it saves at once and resumes auto-hide if the
    /// pointer is outside.
    /// </summary>
    private void OpenAppearance()
    {
        if (!hasLoaded) return;
        ShowDock();
        if (appearanceWindow is null)
        {
            appearanceWindow = new(Resources, settings, () =>
            {
                ShowDock();
                ApplyAppearance();
                ScheduleSave();
            })
            { Owner = this, Topmost = settings.Topmost };
            appearanceWindow.Closed += (_, _) =>
            {
                appearanceWindow = null;
                // After the main window closes hasLoaded is false, so an owned window closing with
                // it does not save again.
                if (!hasLoaded) return;
                SaveSettings();
                if (settings.AutoHide && autoHideArmed && !IsMouseOver) autoHideTimer.Start();
            };
        }
        appearanceWindow.Show();
        appearanceWindow.Activate();
    }

    /// <summary>
    /// Deferred through the dispatcher like the other menu commands; the flag chooses the clock
    /// page rather than the palette page.
    /// </summary>
    private void QueuePersonalization(bool clock) =>
        Dispatcher.BeginInvoke(() => OpenPersonalization(clock));

    /// <summary>
    /// Shares one personalization window for palette and clock pages; picking a palette applies it
    /// immediately, and clock edits refresh the clock tile, both followed by a delayed save.
    /// </summary>
    private void OpenPersonalization(bool clock)
    {
        if (!hasLoaded) return;
        ShowDock();
        if (personalizationWindow is null)
        {
            personalizationWindow = new(Resources, settings, Themes.Values, theme =>
            {
                ApplyTheme(theme);
                ScheduleSave();
            }, () =>
            {
                UpdateClockDisplay();
                ScheduleSave();
            })
            { Owner = this, Topmost = settings.Topmost };
            personalizationWindow.Closed += (_, _) =>
            {
                personalizationWindow = null;
                if (hasLoaded)
                {
                    SaveSettings();
                    if (settings.AutoHide && autoHideArmed && !IsMouseOver) autoHideTimer.Start();
                }
            };
        }
        personalizationWindow.ShowPage(clock);
        personalizationWindow.Show();
        personalizationWindow.Activate();
    }

    /// <summary>
    /// Brings the dock up first so the menu has a visible placement target, then opens it at the
    /// pointer.
    /// </summary>
    private void ShowTrayMenu()
    {
        if (trayMenu is null) return;
        ShowAndActivate();
        trayMenu.PlacementTarget = this;
        trayMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        trayMenu.IsOpen = true;
    }

    /// <summary>
    /// Responds only when the event comes from the menu itself, ignoring events from other elements
    /// routed here.
    /// </summary>
    private void DockMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu || !ReferenceEquals(e.OriginalSource, menu)) return;
        // Menus declared in markup get the window resources merged once so they follow the current
        // theme.
        if (!menu.Resources.MergedDictionaries.Contains(Resources)) menu.Resources.MergedDictionaries.Add(Resources);
        // Startup registration can change outside the dock, so it is read again before the checks
        // are synced.
        startupState = startupRegistration.Read();
        SyncMenuChecks(menu);
        openMenus.Add(menu);
        // Cancels any pending hide while the menu is open.
        ShowDock();
    }
    private void DockMenu_Closed(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu || !ReferenceEquals(e.OriginalSource, menu)) return;
        // The menu is dropped from the set only if it is really closed.
        if (!menu.IsOpen) openMenus.Remove(menu);
        // Restarts the hide countdown if auto-hide is armed and the pointer is outside the dock.
        if (hasLoaded && settings.AutoHide && autoHideArmed && !IsMouseOver) autoHideTimer.Start();
    }
    /// <summary>
    /// Walks the menu tree recursively and sets each item from the shared settings according to its
    /// tag: fixed tags for options, theme names, "hide:" prefixes compared without the prefix, and
    /// numeric tags compared to the auto-hide delay. For example, tag "hide:Drawer" is checked when
    /// AutoHideStyle is "Drawer".
    /// </summary>
    private void SyncMenuChecks(ItemsControl menu)
    {
        foreach (var child in menu.Items.OfType<MenuItem>())
        {
            if (child.Tag is string tag)
            {
                if (tag == "_topmost") child.IsChecked = settings.Topmost;
                else if (tag == "_autohide") child.IsChecked = settings.AutoHide;
                else if (tag == "_snap") child.IsChecked = settings.SnapToEdges;
                else if (tag == "_autoUpdates") child.IsChecked = settings.CheckForUpdatesAutomatically;
                else if (tag == "_updates") { child.Header = updates.UpdateAvailable ? $"Update available · {updates.Release!.Version}…" : "Updates…"; child.ToolTip = updates.Status; }
                else if (tag == "_startup") { child.IsChecked = startupState.Enabled; child.IsEnabled = startupState.CanChange; child.ToolTip = startupState.Description; }
                else if (Themes.ContainsKey(tag)) child.IsChecked = tag == settings.Theme;
                else if (tag.StartsWith("hide:")) child.IsChecked = tag[5..] == settings.AutoHideStyle;
            }
            else if (child.Tag is double delay) child.IsChecked = delay == settings.AutoHideDelay;
            SyncMenuChecks(child);
        }
    }

    private void SyncSettingsMenus()
    {
        if (SettingsButton.ContextMenu is { } contextMenu) SyncMenuChecks(contextMenu);
        if (trayMenu is not null) SyncMenuChecks(trayMenu);
    }

    /// <summary>
    /// The checkable item has already flipped IsChecked when this runs, so that value is the
    /// requested state; the state is read back afterwards so the menus show what actually took
    /// effect, even after an error.
    /// </summary>
    private void Startup_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item) return;
        string? error = null;
        try { startupRegistration.SetEnabled(item.IsChecked); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidOperationException)
        {
            error = ex.Message;
        }
        startupState = startupRegistration.Read();
        SyncSettingsMenus();
        if (error is not null)
            MessageBox.Show($"Could not change Windows startup.\n\n{error}", "DockLite startup",
                MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// ShowDock cancels a pending or active hide before the window is shown, restored and brought
    /// to the front.
    /// </summary>
    private void ShowAndActivate()
    {
        ShowDock();
        Show();
        WindowState = WindowState.Normal;
        Activate();
        // Reapplies the saved topmost flag after activation.
        Topmost = settings.Topmost;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // MaxWidth keeps a 24-pixel margin inside the work area.
        var work = SystemParameters.WorkArea;
        MaxWidth = work.Width - 24;
        UpdateShortcutWidth();
        // Appearance must be applied first so ActualWidth and ActualHeight below reflect the real
        // dock size.
        ApplyAppearance();
        Topmost = settings.Topmost;
        // A saved position is used only when IsOnScreen accepts it, and is then clamped; otherwise
        // the dock is centred near the bottom. For example, a 1920-wide work area and an 800-wide
        // dock give Left 560, with Top 12 pixels above the bottom.
        if (settings.Left is { } savedLeft && settings.Top is { } savedTop && IsOnScreen(savedLeft, savedTop))
        {
            Left = ClampToWorkArea(savedLeft, work.Left, work.Right, ActualWidth);
            Top = ClampToWorkArea(savedTop, work.Top, work.Bottom, ActualHeight);
        }
        else
        {
            Left = work.Left + (work.Width - ActualWidth) / 2;
            Top = work.Bottom - ActualHeight - 12;
        }

        // Clears any hidden state before the first show so the dock starts fully visible and
        // hit-testable.
        RestoreHiddenDock();
        // Set before ShowAndActivate so the location changes and saves from here on are handled.
        hasLoaded = true;
        ShowAndActivate();
    }

    private static double ClampToWorkArea(double savedPosition, double minimum, double maximum, double windowSize)
    {
        // A pill dock can be much wider than the screen. Clamp the window's LEFT
        // edge so shortcuts to the right remain reachable; never use the window
        // width as the maximum because that can hide the left side offscreen.
        const double inset = 12;
        double minimumLeft = minimum + inset;
        // Example: work area 0 to 1920 with an 800-wide dock gives a range of 12 to 1108; a
        // 2500-wide dock gives 12 to 12, since the negative upper bound is raised to the minimum.
        double maximumLeft = Math.Max(minimumLeft, maximum - Math.Max(windowSize, 0) - inset);
        return Math.Clamp(savedPosition, minimumLeft, maximumLeft);
    }

    /// <summary>
    /// Every move after load may snap to an edge, and the new position is saved after the debounce.
    /// </summary>
    private void Window_LocationChanged(object? sender, EventArgs e)
    {
        if (!hasLoaded) return;
        SnapToScreenEdge();
        ScheduleSave();
    }

    private void Dock_MouseEnter(object sender, MouseEventArgs e)
    {
        // Arms auto-hide on the first hover; until then leaving the dock does nothing.
        autoHideArmed = true;
        ShowDock();
    }

    /// <summary>
    /// Always cancels a pending hide, but runs the restore only when the dock is actually hidden.
    /// </summary>
    private void ShowDock()
    {
        autoHideTimer.Stop();
        if (!isAutoHidden) return;
        RestoreHiddenDock();
    }

    private void Dock_MouseLeave(object sender, MouseEventArgs e)
    {
        // Leaving starts the countdown; HideDockIfAllowed decides when it fires.
        if (settings.AutoHide && autoHideArmed) autoHideTimer.Start();
    }

    /// <summary>
    /// Runs when the countdown ends and rechecks every reason to stay visible; while any reason
    /// holds, the timer is restarted so the check repeats after another delay.
    /// </summary>
    private void HideDockIfAllowed()
    {
        autoHideTimer.Stop();
        if (!settings.AutoHide || !autoHideArmed || isAutoHidden) return;
        // Clears a press left over from a drag that never started, so it does not leave a shortcut
        // marked as being dragged.
        if (!shortcutDragActive && Mouse.LeftButton != MouseButtonState.Pressed) draggedItem = null;
        if (IsMouseOver
            || shortcutDragActive
            || shortcutPickerOpen
            || Mouse.LeftButton == MouseButtonState.Pressed
            || openMenus.Any(menu => menu.IsOpen)
            || DesktopPopup.IsOpen
            || fileExplorerWindow?.IsVisible == true
            || personalizationWindow?.IsVisible == true
            || updatesWindow?.IsVisible == true
            || autoHideWindow?.IsVisible == true
            || appearanceWindow?.IsVisible == true)
        {
            autoHideTimer.Start();
            return;
        }
        BeginAutoHide();
    }

    /// <summary>
    /// Pulls the dock flush to a work-area edge when it comes within 18 pixels; for example Left 10
    /// with the work area starting at 0 snaps to 0, and a right edge 15 pixels short of the work
    /// area snaps so the dock ends exactly at it.
    /// </summary>
    private void SnapToScreenEdge()
    {
        if (!settings.SnapToEdges || isSnapping) return;
        var work = SystemParameters.WorkArea;
        double nextLeft = Left;
        double nextTop = Top;
        if (Math.Abs(Left - work.Left) <= 18) nextLeft = work.Left;
        else if (Math.Abs(Left + ActualWidth - work.Right) <= 18) nextLeft = work.Right - ActualWidth;
        if (Math.Abs(Top - work.Top) <= 18) nextTop = work.Top;
        else if (Math.Abs(Top + ActualHeight - work.Bottom) <= 18) nextTop = work.Bottom - ActualHeight;
        if (nextLeft != Left || nextTop != Top)
        {
            isSnapping = true;
            Left = nextLeft;
            Top = nextTop;
            isSnapping = false;
        }
    }

    /// <summary>
    /// Accepts positions across the whole virtual screen, covering all monitors, with small
    /// tolerances so a dock saved partly off an edge still counts as on screen.
    /// </summary>
    private static bool IsOnScreen(double left, double top) =>
        left >= SystemParameters.VirtualScreenLeft - 100
        && left <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 80
        && top >= SystemParameters.VirtualScreenTop - 60
        && top <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 60;

    /// <summary>
    /// The clock tile and personalization previews both receive the shortcut count as well as the
    /// time.
    /// </summary>
    private void UpdateClockDisplay()
    {
        var now = DateTime.Now;
        ClockTile.Update(settings.Clock, now, Items.Count);
        personalizationWindow?.UpdatePreviews(now, Items.Count);
    }

    /// <summary>
    /// Reuses one file explorer window, restoring it if minimised; its Closed handler clears the
    /// field so the next click creates a new one.
    /// </summary>
    private void Desktop_Click(object sender, RoutedEventArgs e)
    {
        ShowDock();
        if (fileExplorerWindow is null)
        {
            fileExplorerWindow = new(Resources, null)
                { Owner = this, Topmost = settings.Topmost };
            fileExplorerWindow.Closed += (_, _) =>
                fileExplorerWindow = null;
        }
        if (fileExplorerWindow.WindowState == WindowState.Minimized)
            fileExplorerWindow.WindowState = WindowState.Normal;
        fileExplorerWindow.Show();
        fileExplorerWindow.Activate();
    }

    /// <summary>
    /// Rebuilds the desktop list sorted case-insensitively by path; an entry that fails is skipped,
    /// an unreadable desktop just leaves the list empty, and the popup opens in every case.
    /// </summary>
    private void LegacyDesktopBrowser()
    {
        DesktopItems.Clear();
        try
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (Directory.Exists(desktop))
            {
                var entries = Directory.EnumerateFileSystemEntries(desktop)
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase);
                foreach (var path in entries)
                {
                    try
                    {
                        bool isFolder = Directory.Exists(path);
                        string name = isFolder ? new DirectoryInfo(path).Name : Path.GetFileNameWithoutExtension(path);
                        // Image files get a small decoded thumbnail; everything else, or an image
                        // that fails to load, falls back to the shell icon.
                        DesktopItems.Add(new(name, path, TypeFor(path, isFolder), ThumbnailFor(path) ?? ShellIcon.Get(path)));
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        DesktopPopup.PlacementTarget = this;
        DesktopPopup.IsOpen = true;
    }

    private void DesktopItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: DesktopEntry item })
            OpenPath(item.Name, item.Path);
    }

    /// <summary>
    /// A shortcut whose file or folder has gone offers to remove itself instead of trying to open.
    /// </summary>
    private void Item_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: DockItem item }) return;
        if (!File.Exists(item.Path) && !Directory.Exists(item.Path))
        {
            if (MessageBox.Show($"{item.DisplayName} is no longer available. Remove it from the dock?", "DockLite", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                Items.Remove(item);
            return;
        }
        OpenPath(item.DisplayName, item.Path);
    }

    /// <summary>
    /// Shell execution opens documents with their associated programs and folders in Explorer; any
    /// launch failure is shown as a warning rather than thrown.
    /// </summary>
    internal static void OpenPath(string name, string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            MessageBox.Show("Could not open " + name + ".\n" + error.Message, "DockLite", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The picker flag blocks auto-hide during the modal dialog, and the finally block clears it
    /// and restarts the countdown even if the dialog throws.
    /// </summary>
    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Choose an app or file", CheckFileExists = true };
        shortcutPickerOpen = true;
        try { if (dialog.ShowDialog(this) == true) AddPath(dialog.FileName); }
        finally { shortcutPickerOpen = false; ResumeAutoHideAfterShortcut(); }
    }

    /// <summary>
    /// Skips a path already in the dock, compared case-insensitively, and names a new shortcut
    /// after the file name without extension.
    /// </summary>
    private void AddPath(string path)
    {
        if (Items.Any(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase)))
            return;
        Items.Add(new DockItem(Path.GetFileNameWithoutExtension(path), path));
    }

    /// <summary>
    /// Records only the press; the drag begins in Item_MouseMove once the pointer has moved far
    /// enough.
    /// </summary>
    private void Item_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed && sender is Button { Tag: DockItem item })
        {
            draggedItem = item;
            dragStart = e.GetPosition(null);
        }
    }

    private void Item_MouseMove(object sender, MouseEventArgs e)
    {
        // Both system minimum drag distances must be exceeded on at least one axis before a drag
        // starts.
        if (draggedItem is null || e.LeftButton != MouseButtonState.Pressed) return;
        var position = e.GetPosition(null);
        if (Math.Abs(position.X - dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        shortcutDragActive = true;
        // DoDragDrop blocks until the drop ends; the finally block then clears the drag state,
        // saves the new order and resumes the hide countdown.
        try { DragDrop.DoDragDrop((DependencyObject)sender, draggedItem, DragDropEffects.Move); }
        finally
        {
            shortcutDragActive = false;
            draggedItem = null;
            ScheduleSave();
            ResumeAutoHideAfterShortcut();
        }
    }

    /// <summary>
    /// Reorders live while the dragged shortcut passes over another; for example dragging from
    /// index 2 over index 5 moves it to 5 and shifts the others back one place.
    /// </summary>
    private void Item_DragOver(object sender, DragEventArgs e)
    {
        if (draggedItem is null || sender is not Button { Tag: DockItem target } || target == draggedItem) return;
        int from = Items.IndexOf(draggedItem);
        int to = Items.IndexOf(target);
        if (from >= 0 && to >= 0 && from != to) Items.Move(from, to);
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    /// <summary>
    /// Finds the shortcut through the context menu's placement target, which is the shortcut button
    /// the menu opened on.
    /// </summary>
    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Parent: ContextMenu { PlacementTarget: Button { Tag: DockItem item } } })
            Items.Remove(item);
    }

    /// <summary>
    /// Walks up from the clicked element toward DockBody; a click inside any button does nothing,
    /// and dragging the window starts only when the element clicked is a Border.
    /// </summary>
    private void Dock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        for (var element = e.OriginalSource as DependencyObject; element is not null && element != DockBody; element = VisualTreeHelper.GetParent(element))
        {
            if (element is System.Windows.Controls.Primitives.ButtonBase) return;
        }
        if (e.OriginalSource is Border) DragMove();
    }

    /// <summary>
    /// Only file drops from outside are accepted, shown as a copy.
    /// </summary>
    private void Dock_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Dock_Drop(object sender, DragEventArgs e)
    {
        // Resumes the countdown before any early return, so an unusable drop still lets the dock
        // hide.
        ResumeAutoHideAfterShortcut();
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        // Dropped paths that no longer exist are skipped, and duplicates are compared
        // case-insensitively; folders are named by their directory name.
        foreach (var path in paths.Where(path => File.Exists(path) || Directory.Exists(path)))
        {
            if (!Items.Any(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase)))
                Items.Add(new DockItem(Directory.Exists(path) ? new DirectoryInfo(path).Name : Path.GetFileNameWithoutExtension(path), path));
        }
        e.Handled = true;
    }

    /// <summary>
    /// Runs the command stored in the menu item's tag in an elevated command prompt after a
    /// confirmation; commands containing any of three keywords also warn that they may take minutes
    /// and need a restart.
    /// </summary>
    private void Maintenance_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string command }) return;
        bool lengthy = command.Contains("RestoreHealth", StringComparison.OrdinalIgnoreCase)
            || command.Contains("scannow", StringComparison.OrdinalIgnoreCase)
            || command.Contains("winsock", StringComparison.OrdinalIgnoreCase);
        string prompt = lengthy
            ? "Run this command as administrator?\n\n" + command + "\n\nIt may take several minutes and could require a restart."
            : "Run this command as administrator?\n\n" + command;
        if (MessageBox.Show(prompt, "DockLite maintenance", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            // "/k" keeps the prompt open after the command finishes so its output stays visible;
            // the "runas" verb asks Windows for elevation.
            Process.Start(new ProcessStartInfo("cmd.exe", "/k " + command)
                { UseShellExecute = true, Verb = "runas", WorkingDirectory = Environment.SystemDirectory });
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            MessageBox.Show("Administrator permission was declined.", "DockLite", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not start the command.\n" + ex.Message, "DockLite", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens the button's context menu anchored to that button on a normal click.
    /// </summary>
    private void MenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { ContextMenu: { } menu } button)
        {
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }
    }

    private void Topmost_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item) return;
        // Stores the check in the settings and applies it to the window in one assignment.
        settings.Topmost = Topmost = item.IsChecked;
        if (personalizationWindow is not null) personalizationWindow.Topmost = settings.Topmost;
        SyncSettingsMenus();
        ScheduleSave();
    }

    private void AutoHide_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item) return;
        settings.AutoHide = item.IsChecked;
        // Turning auto-hide off brings the dock back immediately if it is hidden.
        if (!settings.AutoHide) ShowDock();
        // An open auto-hide window is refreshed, or its next change would write its stale check box
        // back.
        autoHideWindow?.Refresh();
        SyncSettingsMenus();
        ScheduleSave();
    }

    private void EdgeSnap_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item) return;
        settings.SnapToEdges = item.IsChecked;
        // Enabling snapping snaps the current position straight away rather than waiting for the
        // next move.
        if (settings.SnapToEdges) SnapToScreenEdge();
        SyncSettingsMenus();
        ScheduleSave();
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        // Ignores tags that are not built-in theme names.
        if (sender is not MenuItem { Tag: string theme } || !Themes.ContainsKey(theme)) return;
        settings.Theme = theme;
        ApplyTheme(theme);
        ScheduleSave();
    }

    /// <summary>
    /// Resolves the requested name and writes the resolved name back, so an unknown theme is saved
    /// as "Aurora"; then recolours the resource brushes, reapplies the appearance and refreshes
    /// menus and clock.
    /// </summary>
    private void ApplyTheme(string requestedTheme)
    {
        var palette = ResolvePalette(requestedTheme);
        settings.Theme = palette.Name;
        SetGradient("DockSurface", palette.DockTop, palette.DockMiddle, palette.DockBottom);
        // SetGradient clones the brush already in the resources and recolours its stops in order,
        // keeping the stop positions from markup.
        SetGradient("TileSurface", palette.TileTop, palette.TileTop, palette.TileBottom, palette.TileBottom);
        SetGradient("GlossBorder", palette.GlossTop, palette.Accent, palette.TileBottom, palette.GlossBottom);
        SetGradient("MenuSurface", palette.DockTop, palette.DockMiddle, palette.DockBottom);
        Resources["Accent"] = new SolidColorBrush(ColorFromHex(palette.Accent));
        Resources["MenuText"] = new SolidColorBrush(ColorFromHex(palette.GlossTop));
        Resources["TextPrimary"] = new SolidColorBrush(ColorFromHex(palette.GlossTop));
        // Muted menu text lies 65% of the way from the dock colour to the text colour; hover and
        // separators use 18% and 40% toward the accent.
        Resources["MenuMuted"] = new SolidColorBrush(BlendColor(palette.DockMiddle, palette.GlossTop, .65));
        Resources["MenuHover"] = new SolidColorBrush(BlendColor(palette.DockMiddle, palette.Accent, .18));
        Resources["MenuLine"] = new SolidColorBrush(BlendColor(palette.DockMiddle, palette.Accent, .4));
        ApplyAppearance();
        SyncSettingsMenus();
        UpdateClockDisplay();
    }

    /// <summary>
    /// Restarting the timer makes the delay count from the end of the shortcut action rather than
    /// from when the pointer left.
    /// </summary>
    private void ResumeAutoHideAfterShortcut()
    {
        if (!shortcutDragActive) draggedItem = null;
        if (settings.AutoHide && autoHideArmed && !isAutoHidden)
        {
            autoHideTimer.Stop();
            autoHideTimer.Start();
        }
    }

    /// <summary>
    /// Both entries open the same auto-hide window; they are two ways in to it.
    /// </summary>
    private void AddHideOptions(ContextMenu menu)
    {
        foreach (var label in new[] { "Auto-hide style…", "Auto-hide delay…" })
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => Dispatcher.BeginInvoke(OpenAutoHideSettings);
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// One shared auto-hide window; its change callback copies the new delay into the timer
    /// interval and refreshes the menus, and closing it saves immediately.
    /// </summary>
    private void OpenAutoHideSettings()
    {
        if (!hasLoaded) return;
        ShowDock();
        if (autoHideWindow is null)
        {
            autoHideWindow = new(Resources, settings, () =>
            {
                ShowDock();
                autoHideTimer.Interval = TimeSpan.FromSeconds(settings.AutoHideDelay);
                SyncSettingsMenus();
                ScheduleSave();
            }) { Owner = this, Topmost = settings.Topmost };
            autoHideWindow.Closed += (_, _) =>
            {
                autoHideWindow = null;
                if (hasLoaded)
                {
                    SaveSettings();
                    if (settings.AutoHide && autoHideArmed && !IsMouseOver) autoHideTimer.Start();
                }
            };
        }
        // Refreshed on every open so it shows settings changed elsewhere, such as through the
        // menu.
        autoHideWindow.Refresh();
        autoHideWindow.Show();
        autoHideWindow.Activate();
    }

    /// <summary>
    /// Sizes the shortcut strip in unscaled units, since the whole content has a scale transform.
    /// Horizontally the width is work width divided by scale, minus the controls width, minus 48,
    /// clamped to 130 to 622: 1920 at scale 1.5 with 500 of controls gives 732, capped at 622; 1280
    /// at 1.5 gives about 305.
    /// </summary>
    private void UpdateShortcutWidth()
    {
        if (ShortcutStrip is null) return;
        var panel = (DockPanel)DockBody.Child;
        var controls = (FrameworkElement)panel.Children[0];
        if (settings.VerticalLayout)
        {
            ShortcutStrip.Width = Math.Max(82, controls.DesiredSize.Width);
            ShortcutStrip.Height = Math.Max(80, Math.Min(622,
                SystemParameters.WorkArea.Height / settings.DockScale - controls.DesiredSize.Height - 48));
        }
        else
        {
            ShortcutStrip.Height = double.NaN;
            ShortcutStrip.Width = Math.Max(130, Math.Min(622,
                SystemParameters.WorkArea.Width / settings.DockScale - controls.DesiredSize.Width - 48));
        }
    }

    private void Shortcuts_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (ScrollBack is null || ScrollForward is null) return;
        // A half-pixel tolerance keeps rounding from leaving a button enabled at either end.
        ScrollBack.IsEnabled = ShortcutOffset > 0.5;
        ScrollForward.IsEnabled = ShortcutOffset < ShortcutExtent - 0.5;
    }

    /// <summary>
    /// Each button press scrolls 164 pixels; ScrollViewer clamps offsets past either end.
    /// </summary>
    private void ScrollBack_Click(object sender, RoutedEventArgs e) => ScrollShortcuts(ShortcutOffset - 164);
    private void ScrollForward_Click(object sender, RoutedEventArgs e) => ScrollShortcuts(ShortcutOffset + 164);

    private void Shortcuts_Wheel(object sender, MouseWheelEventArgs e)
    {
        // Preserve the familiar behavior: the shortcut strip remains one line of
        // controls, and vertical wheel movement advances it just as horizontal
        // panning does.
        ScrollShortcuts(ShortcutOffset - (e.Delta / 120.0) * 164);
        e.Handled = true;
    }

    private void Shortcuts_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Home) ScrollShortcuts(0);
        else if (e.Key == Key.End) ScrollShortcuts(ShortcutExtent);
        else if (e.Key == Key.PageDown) ScrollShortcuts(ShortcutOffset + (settings.VerticalLayout ? ShortcutScroll.ViewportHeight : ShortcutScroll.ViewportWidth));
        else if (e.Key == Key.PageUp) ScrollShortcuts(ShortcutOffset - (settings.VerticalLayout ? ShortcutScroll.ViewportHeight : ShortcutScroll.ViewportWidth));
        else return;
        e.Handled = true;
    }

    /// <summary>
    /// While dragging near either end of the strip (within 44 pixels), the strip scrolls 41 pixels
    /// at most once every 90 ms, so a dragged shortcut can reach items out of view.
    /// </summary>
    private void Shortcuts_DragOver(object sender, DragEventArgs e)
    {
        if (Environment.TickCount64 - lastDragScroll < 90) return;
        var point = e.GetPosition(ShortcutStrip);
        double position = settings.VerticalLayout ? point.Y : point.X;
        double edge = settings.VerticalLayout ? ShortcutStrip.ActualHeight : ShortcutStrip.ActualWidth;
        if (position < 44) ScrollShortcuts(ShortcutOffset - 41);
        else if (position > edge - 44) ScrollShortcuts(ShortcutOffset + 41);
        else return;
        lastDragScroll = Environment.TickCount64;
    }

    /// <summary>
    /// Starts hiding; the generation captured here lets later code detect that a restore or newer
    /// hide has happened since.
    /// </summary>
    private void BeginAutoHide()
    {
        isAutoHidden = true;
        DockBody.AnimateEffects = false;
        ClockTile.SetMotionPaused(true);
        int generation = ++hideGeneration;
        // Dim lowers opacity but leaves the window hit-testable, so hovering it fires
        // Dock_MouseEnter and brings it back.
        if (settings.AutoHideStyle == "Dim") { Opacity = .16; return; }
        ShowRevealTab();
        // Checked again after the tab is shown, so a restore that happened in the meantime stops
        // the fade from starting.
        if (generation != hideGeneration || !isAutoHidden) return;
        var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(240));
        // When the fade ends the window becomes fully transparent and ignores the pointer, leaving
        // the reveal tab and tray icon as the ways back.
        fade.Completed += (_, _) =>
        {
            if (generation != hideGeneration || !isAutoHidden) return;
            Opacity = 0;
            IsHitTestVisible = false;
        };
        DockBody.BeginAnimation(UIElement.OpacityProperty, fade);
        if (settings.AutoHideStyle == "Drawer")
        {
            var transform = new TranslateTransform();
            DockBody.RenderTransform = transform;
            ((Grid)Content).ClipToBounds = true;
            // Slides toward the nearer edge: a horizontal dock in the lower half of the work area
            // gets direction 1 and moves down by its own height; a vertical dock moves sideways by
            // its width.
            int drawerDirection = settings.VerticalLayout
                ? Left + ActualWidth / 2 < SystemParameters.WorkArea.Left + SystemParameters.WorkArea.Width / 2 ? -1 : 1
                : Top + ActualHeight / 2 < SystemParameters.WorkArea.Top + SystemParameters.WorkArea.Height / 2 ? -1 : 1;
            transform.BeginAnimation(settings.VerticalLayout ? TranslateTransform.XProperty : TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, drawerDirection * (settings.VerticalLayout ? ActualWidth : ActualHeight), TimeSpan.FromMilliseconds(240)) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn } });
        }
    }

    /// <summary>
    /// Undoes every change any hide style made; incrementing the generation makes a fade still in
    /// progress skip its completion step.
    /// </summary>
    private void RestoreHiddenDock()
    {
        bool wasAnimated = isAutoHidden && settings.AutoHideStyle == "Drawer";
        hideGeneration++;
        isAutoHidden = false;
        DockBody.AnimateEffects = true;
        ClockTile.SetMotionPaused(false);
        // Clearing the animation first is needed, because an active animation would override the
        // local Opacity value set next.
        DockBody.BeginAnimation(UIElement.OpacityProperty, null);
        DockBody.Opacity = 1;
        DockBody.RenderTransform = Transform.Identity;
        ((Grid)Content).ClipToBounds = false;
        Opacity = 1;
        IsHitTestVisible = true;
        revealTab?.Hide();
        // Only a dock that was hidden as a drawer slides back, over 200 ms from the same edge it
        // left toward.
        if (wasAnimated)
        {
            int drawerDirection = settings.VerticalLayout
                ? Left + ActualWidth / 2 < SystemParameters.WorkArea.Left + SystemParameters.WorkArea.Width / 2 ? -1 : 1
                : Top + ActualHeight / 2 < SystemParameters.WorkArea.Top + SystemParameters.WorkArea.Height / 2 ? -1 : 1;
            var transform = new TranslateTransform();
            DockBody.RenderTransform = transform;
            transform.BeginAnimation(settings.VerticalLayout ? TranslateTransform.XProperty : TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(drawerDirection * (settings.VerticalLayout ? ActualWidth : ActualHeight), 0, TimeSpan.FromMilliseconds(200))
                { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        }
    }

    /// <summary>
    /// Creates the small owned, topmost reveal tab once, themed through resource references, and
    /// repositions it on each hide. It is centred on the dock (44 is half its 88-pixel width) and
    /// sits at the dock's top if the dock is in the upper half of the work area, otherwise at its
    /// bottom, clamped inside the work area.
    /// </summary>
    private void ShowRevealTab()
    {
        if (revealTab is null)
        {
            var border = new Border { CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1), Padding = new Thickness(6, 1, 6, 1) };
            border.SetResourceReference(Border.BackgroundProperty, "MenuSurface");
            border.SetResourceReference(Border.BorderBrushProperty, "Accent");
            var label = new TextBlock { Text = "↕ DockLite", FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center };
            label.SetResourceReference(TextBlock.ForegroundProperty, "MenuText");
            border.Child = label;
            revealTab = new()
            {
                Width = 88, Height = 22, WindowStyle = WindowStyle.None, AllowsTransparency = true,
                Background = Brushes.Transparent, ShowInTaskbar = false, ShowActivated = false,
                ResizeMode = ResizeMode.NoResize, Topmost = true, Owner = this, Content = border,
                Title = "Show DockLite", ToolTip = "Hover or click to bring DockLite back. The tray icon works too.",
            };
            revealTab.Resources.MergedDictionaries.Add(Resources);
            revealTab.MouseEnter += (_, _) => ShowAndActivate();
            revealTab.MouseLeftButtonDown += (_, _) => ShowAndActivate();
        }
        var work = SystemParameters.WorkArea;
        revealTab.Left = Math.Clamp(Left + ActualWidth / 2 - 44, work.Left, Math.Max(work.Left, work.Right - 88));
        bool upperHalf = Top + ActualHeight / 2 < work.Top + work.Height / 2;
        revealTab.Top = Math.Clamp(upperHalf ? Top : Top + ActualHeight - 22, work.Top, Math.Max(work.Top, work.Bottom - 22));
        revealTab.Show();
    }

    /// <summary>
    /// Adjusts sizes and alignments on every call, but rebuilds the items panel and the scroll grid
    /// only when the orientation differs from the last one built.
    /// </summary>
    private void ApplyDockDirection()
    {
        bool vertical = settings.VerticalLayout;
        SizeMediaTile();
        MinWidth = vertical ? 0 : 180;
        bool pillShape = settings.Shape == "Pill";
        ClockTile.CompactLayout = vertical;
        ClockTile.Width = vertical ? 76 : pillShape ? 78 : 106;
        // Only a vertical pill dock gets a 76-pixel clock height; every other case uses 78.
        ClockTile.Height = pillShape && vertical ? 76 : 78;
        ClockTile.SetPillShape(pillShape);
        var controls = (StackPanel)((DockPanel)DockBody.Child).Children[0];
        foreach (var element in controls.Children.OfType<FrameworkElement>())
        {
            element.HorizontalAlignment = vertical ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
            if (element is Button button)
            {
                if (vertical) button.Width = 76; else button.ClearValue(WidthProperty);
                if (button.Content is StackPanel { Children.Count: 2 } content &&
                    content.Children[0] is TextBlock main && content.Children[1] is TextBlock detail)
                {
                    main.Height = 30;
                    main.TextAlignment = TextAlignment.Center;
                    detail.Margin = new Thickness(0, 5, 0, 0);
                }
            }
        }
        controls.HorizontalAlignment = vertical ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        ShortcutStrip.HorizontalAlignment = vertical ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        ItemsView.HorizontalAlignment = vertical ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        ShortcutScroll.Padding = new Thickness(0);
        ShortcutScroll.BorderThickness = new Thickness(0);
        ItemsView.HorizontalContentAlignment = HorizontalAlignment.Center;
        controls.Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal;
        DockPanel.SetDock(controls, vertical ? Dock.Top : Dock.Right);
        controls.Margin = vertical ? new(0, 0, 0, 5) : new(5, 0, 0, 0);
        // Rebuild only when orientation changes.
        if (appliedVertical != vertical)
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, vertical ? Orientation.Vertical : Orientation.Horizontal);
            ItemsView.ItemsPanel = new(panel);
            // Three rows or columns with a star-sized middle: the scroll buttons take the
            // auto-sized ends and the scroller fills the rest.
            ShortcutStrip.RowDefinitions.Clear(); ShortcutStrip.ColumnDefinitions.Clear();
            for (int i = 0; i < 3; i++)
            {
                if (vertical) ShortcutStrip.RowDefinitions.Add(new() { Height = i == 1 ? new(1, GridUnitType.Star) : GridLength.Auto });
                else ShortcutStrip.ColumnDefinitions.Add(new() { Width = i == 1 ? new(1, GridUnitType.Star) : GridLength.Auto });
            }
            Grid.SetRow(ShortcutScroll, vertical ? 1 : 0); Grid.SetColumn(ShortcutScroll, vertical ? 0 : 1);
            // ScrollBack is never moved, so it stays in row and column 0 in both orientations.
            Grid.SetRow(ScrollForward, vertical ? 2 : 0); Grid.SetColumn(ScrollForward, vertical ? 0 : 2);
            foreach (var button in new[] { ScrollBack, ScrollForward })
            {
                button.Width = vertical ? 76 : 24;
                button.Height = vertical ? 24 : double.NaN;
                button.HorizontalAlignment = vertical ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
            }
            ScrollBack.Content = vertical ? "⌃" : "‹";
            ScrollForward.Content = vertical ? "⌄" : "›";
            ScrollBack.ToolTip = vertical ? "Scroll shortcuts up" : "Scroll shortcuts left";
            ScrollForward.ToolTip = vertical ? "Scroll shortcuts down" : "Scroll shortcuts right";
            AutomationProperties.SetName(ScrollBack, (string)ScrollBack.ToolTip);
            AutomationProperties.SetName(ScrollForward, (string)ScrollForward.ToolTip);
            // The scroll bar along the strip is hidden but still scrollable, while the cross axis
            // is disabled.
            ShortcutScroll.HorizontalScrollBarVisibility = vertical ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Hidden;
            ShortcutScroll.VerticalScrollBarVisibility = vertical ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Disabled;
            appliedVertical = vertical;
        }
        // Re-measures the controls so UpdateShortcutWidth and ApplyIndependentDimensions read an
        // up-to-date DesiredSize.
        controls.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
    }

    /// <summary>
    /// Offsets and extents follow the current orientation so the scroll handlers work in both
    /// layouts.
    /// </summary>
    private double ShortcutOffset => settings.VerticalLayout ? ShortcutScroll.VerticalOffset : ShortcutScroll.HorizontalOffset;
    private double ShortcutExtent => settings.VerticalLayout ? ShortcutScroll.ScrollableHeight : ShortcutScroll.ScrollableWidth;
    private void ScrollShortcuts(double offset)
    {
        if (settings.VerticalLayout) ShortcutScroll.ScrollToVerticalOffset(offset);
        else ShortcutScroll.ScrollToHorizontalOffset(offset);
    }

    /// <summary>
    /// Added only when the product has media; builds an open button with a preview image, four
    /// small command buttons and a title label, and appends the tile to the dock's control panel.
    /// </summary>
    private void InitializeMediaTile()
    {
        if (!ProductIdentity.HasMedia) return;
        var panel = (StackPanel)((DockPanel)DockBody.Child).Children[0];
        var tile = new StackPanel { Width = 118, Height = 78, Margin = new Thickness(3) };
        mediaTile = tile;
        mediaPreview = new() { Height = 40, Stretch = System.Windows.Media.Stretch.Uniform };
        var openButton = new Button
        {
            Content = mediaPreview, Style = (Style)Resources["DockTile"], Width = double.NaN,
            Margin = new Thickness(0), Padding = new Thickness(0),
            Height = 46, ToolTip = "Open / tuck DockWave drawer",
        };
        AutomationProperties.SetName(openButton, "Open or tuck media drawer");
        openButton.Click += async (_, _) => await MediaCommand("toggle");
        tile.Children.Add(openButton);

        var controls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        mediaControlButtons = controls;
        foreach (var (glyph, command, name) in new[] {
            ("⏮", "previous", "Previous media"), ("⏯", "play", "Play / pause"),
            ("⏭", "next", "Next media"), ("↗", "toggle", "Open / tuck player") })
        {
            var button = new Button
            {
                Content = glyph, Style = (Style)Resources["DockTile"], Width = 27, Height = 20,
                Margin = new Thickness(1, 0, 1, 0), Padding = new Thickness(0), FontSize = 10,
                FontFamily = new("Segoe UI Symbol"), ToolTip = name,
            };
            AutomationProperties.SetName(button, name);
            button.Click += async (_, _) => await MediaCommand(command);
            controls.Children.Add(button);
        }
        tile.Children.Add(controls);
        mediaLabel = new() { Text = "DockWave", FontSize = 9, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center };
        tile.Children.Add(mediaLabel);
        mediaLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        panel.Children.Add(tile);
        // Closing the window cancels all media work and releases the pipe.
        Closed += (_, _) =>
        {
            mediaLifetime.Cancel();
            mediaPipe?.Dispose();
        };
    }
    /// <summary>
    /// Scales the tile by the media preview scale, clamped to 0.75 to 1.5 and 1 when not finite. At
    /// scale 1.5 in a horizontal dock the tile is 177 wide and each of the four buttons (177 − 12)
    /// / 4 = 41.25 wide.
    /// </summary>
    private void SizeMediaTile()
    {
        if (mediaTile is null) return;
        double scale = double.IsFinite(settings.MediaPreviewScale) ? Math.Clamp(settings.MediaPreviewScale, .75, 1.5) : 1;
        mediaTile.Width = (settings.VerticalLayout ? 76 : 118) * scale; mediaTile.Height = 78 * scale;
        mediaPreview!.Height = 40 * scale; ((Button)mediaPreview.Parent).Height = 46 * scale;
        foreach (var button in mediaControlButtons!.Children.OfType<Button>())
        {
            button.Width = Math.Max(10, (mediaTile.Width - 8 * scale) / 4);
            button.Height = 20 * scale;
            button.FontSize = 10 * scale;
            button.Margin = new(scale, 0, scale, 0);
        }
        mediaLabel!.FontSize = 9 * scale;
    }

    /// <summary>
    /// A connected pipe only receives the command in its queue. Otherwise this starts the companion
    /// process with a fresh random session token, connects to the pipe whose name includes that
    /// token, and starts the poll loop, which delivers queued commands.
    /// </summary>
    private async Task MediaCommand(string command)
    {
        if (mediaPipe?.IsConnected == true)
        {
            if (mediaCommands.Count < 12) mediaCommands.Enqueue(command);
            return;
        }
        if (mediaConnecting) return;
        mediaConnecting = true;
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Media", "LorneTra.exe");
            if (!File.Exists(path))
            {
                MessageBox.Show(this, "The media companion is missing. Repair or reinstall DockLite Ultimate to restore its DockWave drawer.", ProductIdentity.Name);
                return;
            }
            string sessionToken = Guid.NewGuid().ToString("N");
            // Only the Process object is disposed at the end of this method; the companion process
            // keeps running.
            var startInfo = new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path)! };
            startInfo.ArgumentList.Add("--dock-session"); startInfo.ArgumentList.Add(sessionToken);
            using Process? process = Process.Start(startInfo);
            // Connect before sending a command.
            mediaPipe = new(".", "LorneTra-" + sessionToken, PipeDirection.InOut,
                System.IO.Pipes.PipeOptions.CurrentUserOnly | System.IO.Pipes.PipeOptions.Asynchronous);
            await mediaPipe.ConnectAsync(15000, mediaLifetime.Token);
            // Stale commands from an earlier connection are dropped; "show" is always sent first,
            // then the clicked command unless it already opens the player.
            while (mediaCommands.TryDequeue(out _)) { }
            mediaCommands.Enqueue("show");
            if (command is not ("toggle" or "show")) mediaCommands.Enqueue(command);
            lastMediaPreview = [];
            mediaLabel!.Text = "Connected";
            // The loop is not awaited; after each await it resumes on the UI thread, so it can
            // update the tile directly.
            _ = PollMedia(mediaPipe);
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or OperationCanceledException or System.ComponentModel.Win32Exception)
        {
            // A failure caused by the window closing is not reported.
            if (!mediaLifetime.IsCancellationRequested)
            {
                mediaLabel!.Text = "Player unavailable";
                MessageBox.Show(this, "Could not connect to DockWave. The dock is still running. Try again.", ProductIdentity.Name);
            }
            mediaPipe?.Dispose(); mediaPipe = null;
        }
        finally { mediaConnecting = false; }
    }

    /// <summary>
    /// Every 250 ms sends one queued command, or "poll", framed as a 4-byte length in machine byte
    /// order followed by UTF-8 JSON that also carries the dock's bounds and orientation. The reply
    /// uses the same framing and must hold string Title and base64 Preview members. Each round trip
    /// has a 5-second timeout linked to the window's lifetime.
    /// </summary>
    private async Task PollMedia(NamedPipeClientStream pipe)
    {
        try
        {
            while (!mediaLifetime.IsCancellationRequested)
            {
                string command = mediaCommands.TryDequeue(out var next) ? next : "poll";
                byte[] request = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    Command = command, Left, Top, Width = ActualWidth, Height = ActualHeight,
                    Vertical = settings.VerticalLayout,
                });
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(mediaLifetime.Token);
                timeout.CancelAfter(5000);
                await pipe.WriteAsync(BitConverter.GetBytes(request.Length), timeout.Token);
                await pipe.WriteAsync(request, timeout.Token);
                await pipe.FlushAsync(timeout.Token);
                byte[] header = new byte[4];
                await pipe.ReadExactlyAsync(header, timeout.Token);
                int length = BitConverter.ToInt32(header);
                // Replies outside 2 to 200000 bytes are rejected before any buffer is allocated.
                if (length < 2 || length > 200000) throw new InvalidDataException("Preview too large");
                byte[] bytes = new byte[length];
                await pipe.ReadExactlyAsync(bytes, timeout.Token);
                using var json = JsonDocument.Parse(bytes);
                if (!json.RootElement.TryGetProperty("Title", out var title)
                    || title.ValueKind != JsonValueKind.String
                    || !json.RootElement.TryGetProperty("Preview", out var previewElement)
                    || previewElement.ValueKind != JsonValueKind.String)
                    throw new InvalidDataException("Invalid preview response");
                string titleText = title.GetString() ?? "DockWave";
                // Long titles are cut to 256 characters.
                mediaLabel!.Text = titleText.Length <= 256 ? titleText : titleText[..256];
                if (!previewElement.TryGetBytesFromBase64(out byte[]? preview) || preview.Length > 128000)
                    throw new InvalidDataException("Invalid preview data");
                // An empty preview keeps the current image, and identical bytes are not decoded
                // again.
                if (preview.Length > 0 && !preview.AsSpan().SequenceEqual(lastMediaPreview))
                {
                    using var ms = new MemoryStream(preview);
                    var image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit(); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    // OnLoad decodes immediately so the stream can be disposed, and freezing makes
                    // the bitmap read-only.
                    image.StreamSource = ms; image.DecodePixelWidth = 320; image.EndInit(); image.Freeze();
                    mediaPreview!.Source = image; lastMediaPreview = preview;
                }
                await Task.Delay(250, mediaLifetime.Token);
            }
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or InvalidOperationException
            or JsonException or NotSupportedException or ArgumentException or FormatException)
        {
            // On a protocol or pipe error the tile returns to its idle label and blank preview
            // unless the window is closing.
            if (!mediaLifetime.IsCancellationRequested)
            {
                mediaLabel!.Text = "Open DockWave";
                mediaPreview!.Source = null;
            }
        }
        finally
        {
            pipe.Dispose();
            // Only clears the field if it still points at this pipe, so MediaCommand will connect
            // again on the next click.
            if (ReferenceEquals(mediaPipe, pipe)) mediaPipe = null;
        }
    }

    /// <summary>
    /// Applies a fixed window size when the user has set a width, a height, or both; an unset side
    /// uses a default (1100 by 108 horizontally, 150 by 800 vertically). Example: horizontal with
    /// DockHeight 140 and no width gives width 1100, clamped between the controls width plus 150
    /// (scaled, at most the work width) and the work width.
    /// </summary>
    private void ApplyIndependentDimensions()
    {
        if (settings.DockWidth <= 0 && settings.DockHeight <= 0) return;
        // Non-finite values are reset to 0 and saved that way.
        if (!double.IsFinite(settings.DockWidth)) settings.DockWidth = 0;
        if (!double.IsFinite(settings.DockHeight)) settings.DockHeight = 0;
        double scale = settings.DockScale;
        var work = SystemParameters.WorkArea;
        var panel = (FrameworkElement)((DockPanel)DockBody.Child).Children[0];
        panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        bool vertical = settings.VerticalLayout;
        double preferredWidth = settings.DockWidth > 0 ? settings.DockWidth : vertical ? 150 : 1100;
        double preferredHeight = settings.DockHeight > 0 ? settings.DockHeight : vertical ? 800 : 108;
        preferredWidth = Math.Clamp(preferredWidth, vertical ? Math.Min(138, work.Width) : Math.Min(work.Width, (panel.DesiredSize.Width + 150) * scale), work.Width);
        // The horizontal minimum height follows the media tile: 108, or 78 times the preview scale
        // plus 30 if larger, times the dock scale.
        preferredHeight = Math.Clamp(preferredHeight, vertical ? Math.Min(work.Height, (panel.DesiredSize.Height + 100) * scale)
            : (ProductIdentity.HasMedia ? Math.Max(108, 78 * settings.MediaPreviewScale + 30) : 108) * scale, work.Height);
        SizeToContent = SizeToContent.Manual;
        MaxHeight = work.Height;
        Width = preferredWidth; Height = preferredHeight;
        if (vertical)
        {
            // The strip gets whatever space the fixed window leaves after the controls, in
            // unscaled units, kept within 80 to 622.
            ShortcutStrip.Height = Math.Clamp(preferredHeight / scale - panel.DesiredSize.Height - 24, 80, 622);
            ShortcutStrip.Width = Math.Max(82, preferredWidth / scale - 24);
        }
        else ShortcutStrip.Width = Math.Clamp(preferredWidth / scale - panel.DesiredSize.Width - 24, 130, 622);
        ((DockPanel)DockBody.Child).VerticalAlignment = VerticalAlignment.Center;
        ((DockPanel)DockBody.Child).HorizontalAlignment = HorizontalAlignment.Center;
    }
    /// <summary>
    /// Wires update notifications and the check timer; the timer starts on Loaded only if checks
    /// are both allowed and enabled.
    /// </summary>
    private void InitializeUpdates()
    {
        updates.Changed += UpdateStateChanged;
        updateTimer.Tick += async (_, _) =>
        {
            // The first tick lengthens the interval, so later checks run every 12 hours.
            updateTimer.Interval = TimeSpan.FromHours(12);
            if (settings.CheckForUpdatesAutomatically) await updates.CheckAsync();
        };
        Loaded += (_, _) =>
        {
            if (startUpdateChecks && settings.CheckForUpdatesAutomatically) updateTimer.Start();
        };
        // Clicking the update balloon opens the updates window.
        if (trayIcon is not null)
            trayIcon.BalloonTipClicked += (_, _) => Dispatcher.Invoke(OpenUpdates);
    }

    /// <summary>
    /// Menus are resynced on every state change, but the balloon appears once per new version and
    /// only while the updates window is not already showing.
    /// </summary>
    private void UpdateStateChanged()
    {
        SyncSettingsMenus();
        if (!hasLoaded || updates.Busy || !updates.UpdateAvailable || updates.Release!.Version == notifiedVersion)
            return;
        notifiedVersion = updates.Release.Version;
        if (updatesWindow?.IsVisible != true)
            trayIcon?.ShowBalloonTip(8000, "DockLite update available",
                "Version " + notifiedVersion + " is ready. Click to review and update.", Forms.ToolTipIcon.Info);
    }

    private void OpenUpdates()
    {
        if (!hasLoaded) return;
        ShowDock();
        if (updatesWindow is null)
        {
            updatesWindow = new(Resources, updates, settings.CheckForUpdatesAutomatically,
                SetAutomaticUpdates) { Owner = this, Topmost = settings.Topmost };
            updatesWindow.Closed += (_, _) =>
            {
                updatesWindow = null;
                if (hasLoaded && settings.AutoHide && autoHideArmed && !IsMouseOver)
                    autoHideTimer.Start();
            };
        }
        updatesWindow.Show();
        updatesWindow.Activate();
    }

    /// <summary>
    /// Used by both the menu item and the updates window; the timer is reset to the 30-second first
    /// delay, and the setting is saved at once instead of through the debounce.
    /// </summary>
    private void SetAutomaticUpdates(bool enabled)
    {
        settings.CheckForUpdatesAutomatically = enabled;
        updateTimer.Stop();
        updateTimer.Interval = TimeSpan.FromSeconds(30);
        if (enabled && startUpdateChecks) updateTimer.Start();
        updatesWindow?.SetAutomatic(enabled);
        SyncSettingsMenus();
        SaveSettings();
    }

    /// <summary>
    /// Rebuilds the appearance from settings: gradient brushes per material, corner radii per
    /// shape, effect resources, the scale transform and the window sizing. Sizing runs in order:
    /// direction, strip size, SizeToContent, then fixed dimensions, which may turn SizeToContent
    /// back to manual.
    /// </summary>
    private void ApplyAppearance()
    {
        if (DockBody is null) return;
        var palette = ResolvePalette(settings.Theme);
        // Builds a vertical gradient for the dock (tile false) or the tiles (tile true) from the
        // current palette, with stop layouts chosen by the material.
        LinearGradientBrush Surface(bool tile)
        {
            var start = ColorFromHex(tile ? palette.TileTop : palette.DockTop);
            var end = ColorFromHex(tile ? palette.TileBottom : palette.DockBottom);
            var middle = ColorFromHex(palette.Accent);
            var brush = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1) };

            void Stop(Color color, double position) => brush.GradientStops.Add(new(color, position));
            if (settings.Material == "Glass")
            {
                // Glass is translucent, and the stops at .48 and .49 make a sharp line between the
                // accent and the lower colour.
                start.A = 195; end.A = 220;
                Stop(start, 0);
                Stop(Color.FromArgb(165, middle.R, middle.G, middle.B), .48);
                Stop(end, .49); Stop(end, 1);
            }
            else if (settings.Material == "Crystal")
            {
                // Diagonal facets deliberately read differently than the
                // ordinary top-to-bottom glossy surface.
                brush.EndPoint = new(1, 1);
                Stop(start, 0); Stop(middle, .24); Stop(end, .25);
                Stop(start, .52); Stop(middle, .53); Stop(end, .76); Stop(start, 1);
            }
            else if (settings.Material == "Metallic")
            {
                // Metallic mixes fixed grey stops with the palette colours, so it looks metallic
                // under any theme.
                Stop(Color.FromRgb(38, 44, 54), 0); Stop(Color.FromRgb(190, 203, 215), .32);
                Stop(end, .48); Stop(Color.FromRgb(235, 240, 247), .51);
                Stop(Color.FromRgb(48, 56, 69), .70); Stop(start, 1);
            }
            else if (settings.Material == "Brushed metal")
            {
                Stop(end, 0); Stop(start, .25); Stop(Color.FromRgb(175, 185, 197), .46);
                Stop(start, .49); Stop(end, .75); Stop(start, 1);
            }
            else if (settings.Material == "Matte")
            {
                // Matte is a single flat colour.
                Stop(end, 0); Stop(end, 1);
            }
            else
            {
                // The Glossy default, also used for any material name not matched above.
                Stop(start, 0);
                Stop(start, tile ? .18 : .20);
                Stop(ColorFromHex(tile ? palette.TileBottom : palette.DockMiddle), .60);
                Stop(end, 1);
            }
            return brush;
        }
        DockBody.CornerRadius = new(settings.Shape switch
        {
            "Pill" => 54,
            "Square" => 0,
            "Soft square" => 7,
            _ => 19,
        });
        // Unknown shape names fall back to "Rounded" for the shape resource.
        Resources["DockShape"] = Shapes.Contains(settings.Shape) ? settings.Shape : "Rounded";
        // Unknown backgrounds are treated as "Off".
        DockBody.EffectName = ClockOptions.Backgrounds.Contains(settings.DockBackground) ? settings.DockBackground : "Off";
        Resources["PanelAnimation"] = DockBody.EffectName;
        // Contrast is clamped to 0 to 2 and written back, and non-finite values become 1.
        settings.BackgroundContrast = double.IsFinite(settings.BackgroundContrast)
            ? Math.Clamp(settings.BackgroundContrast, 0, 2) : 1;
        Resources["BackgroundContrast"] = settings.BackgroundContrast;
        Resources["BackgroundSpeed"] = double.IsFinite(settings.BackgroundSpeed)
            ? Math.Clamp(settings.BackgroundSpeed, 0.1, 4) : 1;
        Resources["ChromeTrim"] = settings.ChromeTrim;
        // The clock backdrop opacity is 65% of the contrast, capped at 1; contrast 2 gives 1.3,
        // which becomes 1.
        Resources["ClockBackgroundOpacity"] = Math.Clamp(.65 * settings.BackgroundContrast, 0, 1);
        Resources["TileRadius"] = new CornerRadius(settings.Shape switch
        {
            "Pill" => 38,
            "Square" => 0,
            "Soft square" => 5,
            _ => 13,
        });
        Resources["TileInnerRadius"] = new CornerRadius(settings.Shape switch
        {
            "Pill" => 36,
            "Square" => 0,
            "Soft square" => 3,
            _ => 11,
        });
        Resources["DockSurface"] = Surface(false);
        Resources["TileSurface"] = Surface(true);
        ((FrameworkElement)Content).LayoutTransform = new System.Windows.Media.ScaleTransform(settings.DockScale, settings.DockScale);
        SizeToContent = SizeToContent.Manual;
        // With media the horizontal height grows with the preview scale: at 1.5 it is max(108,
        // 147) = 147, times the dock scale.
        double preferredHeight = (ProductIdentity.HasMedia ? Math.Max(108, 78 * Math.Clamp(settings.MediaPreviewScale, .75, 1.5) + 30) : 108) * settings.DockScale;
        // A horizontal dock has its height fixed, while a vertical one may grow up to the
        // work-area height.
        MaxHeight = settings.VerticalLayout ? SystemParameters.WorkArea.Height : preferredHeight;
        Height = settings.VerticalLayout ? double.NaN : preferredHeight;
        ApplyDockDirection();
        UpdateShortcutWidth(); SizeToContent = settings.VerticalLayout ? SizeToContent.WidthAndHeight : SizeToContent.Width;
        ApplyIndependentDimensions();
        // After load the new size may push the dock off screen, so layout is forced and the
        // position re-clamped.
        if (hasLoaded)
        {
            UpdateLayout();
            var work = SystemParameters.WorkArea;
            Left = ClampToWorkArea(Left, work.Left, work.Right, ActualWidth);
            Top = ClampToWorkArea(Top, work.Top, work.Bottom, ActualHeight);
        }
    }
    /// <summary>
    /// "Custom" builds the palette from the user's custom colours, creating an empty set if none is
    /// saved; any other unknown or null name falls back to "Aurora".
    /// </summary>
    private ThemePalette ResolvePalette(string? name) =>
        name == "Custom"
            ? (settings.CustomColors ??= new()).Palette()
            : Themes.TryGetValue(name ?? string.Empty, out var palette) ? palette : Themes["Aurora"];

    /// <summary>
    /// Linear blend per channel, truncated by the byte cast; for example red 16 blended halfway
    /// toward 255 gives 135.5, stored as 135.
    /// </summary>
    private static System.Windows.Media.Color BlendColor(string background, string foreground, double amount)
    {
        var a = ColorFromHex(background);
        var b = ColorFromHex(foreground);
        return System.Windows.Media.Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * amount),
            (byte)(a.G + (b.G - a.G) * amount),
            (byte)(a.B + (b.B - a.B) * amount));
    }

    /// <summary>
    /// Does nothing if the key does not hold a linear gradient; extra colours beyond the stop count
    /// are ignored, and extra stops keep their colours.
    /// </summary>
    private void SetGradient(string key, params string[] colors)
    {
        if (Resources[key] is not LinearGradientBrush prototype) return;
        var brush = prototype.Clone();
        for (int i = 0; i < Math.Min(brush.GradientStops.Count, colors.Length); i++)
            brush.GradientStops[i].Color = ColorFromHex(colors[i]);
        Resources[key] = brush;
    }

    /// <summary>
    /// Reads the first six characters as RRGGBB without a leading '#'; a shorter or non-hex string
    /// throws.
    /// </summary>
    private static System.Windows.Media.Color ColorFromHex(string hex) =>
        System.Windows.Media.Color.FromRgb(
            Convert.ToByte(hex[0..2], 16),
            Convert.ToByte(hex[2..4], 16),
            Convert.ToByte(hex[4..6], 16));

    private void OpenSettings_Click(object sender, RoutedEventArgs e) => OpenSettingsFolder();

    /// <summary>
    /// Creates the folder first so Explorer has something to open before the first save; "/select"
    /// highlights the settings file.
    /// </summary>
    private void OpenSettingsFolder()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + settingsPath + "\"") { UseShellExecute = true });
    }

    /// <summary>
    /// After confirmation, replaces all shortcuts with the defaults; the collection changes
    /// schedule the save.
    /// </summary>
    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Reset all shortcuts to the default dock?", "DockLite", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        Items.Clear();
        AddDefaultItems();
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show($"{ProductIdentity.Name} {DockUpdates.CurrentVersion}\nYour dock joined a band. It still remembers where your shortcuts live.\nUpdates: Settings → Updates\nhttps://dockapp.example",
            "About " + ProductIdentity.Name, MessageBoxButton.OK, MessageBoxImage.Information);
    }
    /// <summary>
    /// Opens a donation page in the default browser; only the two listed launch failures are caught
    /// and reported.
    /// </summary>
    private void Support_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo("https://www.paypal.com/donate/?business=YOUR_PAYPAL_BUTTON_ID&no_recurring=0&currency_code=USD") { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(this, "Windows could not open PayPal in your browser.", ProductIdentity.Name,
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Closing runs OnClosed, which saves and removes the tray icon.
    /// </summary>
    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Prefers settings.json and reads the legacy item list only when it is absent; any read or
    /// parse failure starts over with default settings. Values are then normalised, for example a
    /// delay of 20 seconds becomes 0.85.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            if (File.Exists(settingsPath))
            {
                settings = JsonSerializer.Deserialize<DockSettings>(File.ReadAllText(settingsPath)) ?? new();
            }
            else if (File.Exists(legacyItemsPath))
            {
                settings.Items = JsonSerializer.Deserialize<List<DockItem>>(File.ReadAllText(legacyItemsPath)) ?? [];
            }
        }
        catch (IOException) { settings = new(); }
        catch (JsonException) { settings = new(); }
        catch (UnauthorizedAccessException) { settings = new(); }

        settings.Items ??= [];
        settings.Clock ??= new();
        settings.Clock.Normalize();
        if (!double.IsFinite(settings.DockScale)) settings.DockScale = 1;
        // Clamped so the scale transform and the size arithmetic stay within 0.65 to 1.5.
        settings.DockScale = Math.Clamp(settings.DockScale, 0.65, 1.5);
        settings.MediaPreviewScale = double.IsFinite(settings.MediaPreviewScale)
            ? Math.Clamp(settings.MediaPreviewScale, .75, 1.5) : 1;
        if (!Materials.Contains(settings.Material)) settings.Material = "Glossy";
        if (!Shapes.Contains(settings.Shape)) settings.Shape = "Rounded";
        if (!HideStyles.Contains(settings.AutoHideStyle)) settings.AutoHideStyle = "Dim";
        if (!double.IsFinite(settings.AutoHideDelay) || settings.AutoHideDelay is < .25 or > 10) settings.AutoHideDelay = .85;
        autoHideTimer.Interval = TimeSpan.FromSeconds(settings.AutoHideDelay);
        // Keeps only shortcuts whose file or folder still exists, and only the first of any paths
        // equal apart from case.
        foreach (var item in settings.Items.Where(item => item is not null && !string.IsNullOrWhiteSpace(item.Path) && (File.Exists(item.Path) || Directory.Exists(item.Path))).DistinctBy(item => item.Path, StringComparer.OrdinalIgnoreCase))
            Items.Add(item);
        // An empty dock, whether new, reset or with every path gone, gets the default shortcuts.
        if (Items.Count == 0) AddDefaultItems();
    }

    /// <summary>
    /// Adds the profile, documents and downloads folders; AddPath skips any already present.
    /// </summary>
    private void AddDefaultItems()
    {
        AddPath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        AddPath(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        AddPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
    }

    /// <summary>
    /// Ignored before load, so the loading phase does not write the file.
    /// </summary>
    private void ScheduleSave()
    {
        if (!hasLoaded) return;
        saveTimer.Stop();
        saveTimer.Start();
    }

    /// <summary>
    /// Copies the live shortcuts, topmost flag and position into the settings, then writes to a
    /// temporary file and moves it over the real one, so a failed write leaves the previous
    /// settings file whole. IO and access errors are ignored.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            settings.Items = Items.ToList();
            settings.Topmost = Topmost;
            settings.Left = Left;
            settings.Top = Top;
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
            string temporaryPath = settingsPath + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporaryPath, settingsPath, overwrite: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Stops all timers and update notifications, saves once if loaded, then clears hasLoaded so
    /// the owned windows' Closed handlers do not save or restart timers. Bumping the generation
    /// stops a pending fade from acting.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        clockTimer.Stop();
        saveTimer.Stop();
        autoHideTimer.Stop();
        updateTimer.Stop();
        updates.Changed -= UpdateStateChanged;
        updates.Dispose();
        if (hasLoaded) SaveSettings();
        hasLoaded = false;
        hideGeneration++;
        revealTab?.Close();
        autoHideWindow?.Close();
        appearanceWindow?.Close();
        updatesWindow?.Close();
        personalizationWindow?.Close();
        if (trayMenu is not null) trayMenu.IsOpen = false;
        // The tray icon is hidden and disposed explicitly so it does not linger in the
        // notification area after exit.
        if (trayIcon is not null)
        {
            trayIcon.Visible = false;
            trayIcon.Icon?.Dispose();
            trayIcon.Dispose();
            trayIcon = null;
        }
        base.OnClosed(e);
    }

    /// <summary>
    /// Maps a path to the group label used by the desktop list; extensions are compared in
    /// lowercase, so ".PNG" counts as an image.
    /// </summary>
    internal static string TypeFor(string path, bool isDirectory)
    {
        if (isDirectory) return "Folders";
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".exe" or ".lnk" or ".bat" or ".cmd" => "Applications",
            ".bmp" or ".png" or ".jpg" or ".gif" or ".jpeg" or ".webp" => "Images",
            ".pdf" or ".doc" or ".txt" or ".rtf" or ".docx" => "Documents",
            _ => "Other",
        };
    }

    /// <summary>
    /// Decodes only common image extensions; any failure returns null so callers can fall back to a
    /// shell icon.
    /// </summary>
    internal static System.Windows.Media.ImageSource? ThumbnailFor(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp")) return null;
        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is closed once the thumbnail
            // is built.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.UriSource = new(path, UriKind.Absolute);
            // The thumbnail shows as a 16-pixel icon, so a photo is decoded 32 pixels wide, enough
            // for a high-DPI screen. At full size a folder of photos could not be held in memory.
            image.DecodePixelWidth = 32;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception) { return null; }
    }
}
