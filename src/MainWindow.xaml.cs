using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WindowsDock.Interop;
using WindowsDock.Models;
using WindowsDock.Services;
using Forms = System.Windows.Forms;

namespace WindowsDock;

/// <summary>
/// Die Dock-Leiste: startet alle Teile (Tray, Hotkeys, Spotlight, Statusleiste) und zeigt
/// Spotlight, angeheftete, zuletzt gestartete und laufende Programme.
/// </summary>
public partial class MainWindow : Window
{
    private readonly SettingsStore _settingsStore = new();
    private readonly AppSettings _settings;
    private readonly RecentAppsStore _recentApps = new();
    private readonly SpotlightCatalogService _catalog = new();
    private readonly SpotlightWindow _spotlight;
    private readonly TrayIconHost _tray;
    private readonly DispatcherTimer _refreshTimer;
    private GlobalDockHotkeyService? _dockHotkey;
    private GlobalSpotlightHotkeyService? _spotlightHotkey;
    private StatusStripWindow? _statusStrip;
    private HashSet<string> _seenGroupKeys = new(StringComparer.OrdinalIgnoreCase);
    private List<DockItem> _items = [];

    public MainWindow()
    {
        InitializeComponent();
        _settings = _settingsStore.Load();
        AutostartService.SyncWithSettings(_settings.StartWithWindows);
        _catalog.StartBuildInBackground();
        _spotlight = new SpotlightWindow(_catalog);
        _tray = new TrayIconHost(ToggleDockMode, Close, ToggleSpotlight, () => _settings.StartWithWindows, SetStartWithWindows);
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _refreshTimer.Tick += (_, _) => RefreshItems();
    }

    internal nint DockNativeHandle => new WindowInteropHelper(this).Handle;

    internal bool IsDockModeActive => _settings.DockModeActive;

    /// <summary>Arbeitsbereich und volle Fläche des Monitors, der das Fenster enthält, in DIP.</summary>
    internal static void ResolveMonitorWorkAndScreen(PresentationSource? source, nint hwnd, out Rect workDip, out Rect monitorDip)
    {
        var screen = Forms.Screen.FromHandle(hwnd);
        var toDip = source?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        workDip = ToDip(screen.WorkingArea, toDip);
        monitorDip = ToDip(screen.Bounds, toDip);
    }

    private static Rect ToDip(System.Drawing.Rectangle r, Matrix toDip)
        => new(toDip.Transform(new Point(r.Left, r.Top)), toDip.Transform(new Point(r.Right, r.Bottom)));

    /// <summary>Die Statusleiste hat ihre Breite geändert: Dock neu auslegen.</summary>
    internal void NotifyStatusStripLayoutChanged() => LayoutDock();

    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        DwmHelper.ApplyDockChrome(this);
        var source = (HwndSource)PresentationSource.FromVisual(this);
        _dockHotkey = new GlobalDockHotkeyService(Dispatcher, source, ToggleDockMode);
        _spotlightHotkey = new GlobalSpotlightHotkeyService(Dispatcher, source, ToggleSpotlight);
        if (!_dockHotkey.IsInstalled)
            _tray.ShowBalloon("WindowsDock", "Strg+Alt+D ist nicht verfügbar. Dock-Modus per Linksklick aufs Tray-Symbol wechseln.", Forms.ToolTipIcon.Warning);
        if (!_spotlightHotkey.IsInstalled)
            _tray.ShowBalloon("WindowsDock", "Strg+Alt+Leertaste ist nicht verfügbar. Spotlight über das Tray-Menü öffnen.", Forms.ToolTipIcon.Warning);
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (!_settings.HideStatusDock)
        {
            _statusStrip = new StatusStripWindow(this);
            _statusStrip.Show();
        }

        ApplyDockMode();
        RefreshItems();
        _refreshTimer.Start();
    }

    private void ToggleDockMode()
    {
        _settings.DockModeActive = !_settings.DockModeActive;
        _settingsStore.Save(_settings);
        ApplyDockMode();
    }

    private void ApplyDockMode()
    {
        TaskbarService.SetTaskbarsVisible(!IsDockModeActive);
        var (work, monitor) = LayoutDock();
        _statusStrip?.ApplyLayoutAndZOrderSync(work, monitor);
    }

    /// <summary>
    /// Im Dock-Modus am unteren Rand des ganzen Monitors und topmost, sonst über der Taskleiste;
    /// rechts bleibt die Breite der Statusleiste frei.
    /// </summary>
    private (Rect Work, Rect Monitor) LayoutDock()
    {
        ResolveMonitorWorkAndScreen(PresentationSource.FromVisual(this), DockNativeHandle, out var work, out var monitor);
        var area = IsDockModeActive ? monitor : work;
        Topmost = IsDockModeActive;
        Left = area.Left;
        Width = Math.Max(0, area.Width - (_statusStrip?.ActualWidth ?? 0));
        Top = area.Bottom - Height;
        return (work, monitor);
    }

    private void ToggleSpotlight()
    {
        if (_spotlight.IsVisible)
            _spotlight.Hide();
        else
            _spotlight.ShowAndFocus();
    }

    private void SetStartWithWindows(bool enable)
    {
        _settings.StartWithWindows = enable;
        _settingsStore.Save(_settings);
        AutostartService.SetEnabled(enable);
    }

    private void RefreshItems()
    {
        var groups = WindowEnumerationService.GetRunningGroups(DockNativeHandle);
        foreach (var g in groups.Values)
        {
            if (!_seenGroupKeys.Contains(g.GroupKey) && !DockRecentRunningMatch.IsApplicationFrameHostExe(g.ExePath))
                _recentApps.Touch(g.ExePath);
        }

        _seenGroupKeys = new HashSet<string>(groups.Keys, StringComparer.OrdinalIgnoreCase);

        // Groups taken by a pin or a recent entry are removed, so each window shows only once.
        var free = new Dictionary<string, RunningGroup>(groups, StringComparer.OrdinalIgnoreCase);
        var items = new List<DockItem>
        {
            new() { Title = "Spotlight (Strg+Alt+Leertaste)", Section = DockSection.Tool, ToolKind = DockToolKind.Spotlight }
        };
        var pinned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pin in _settings.Pins)
        {
            pinned.Add(ProcessPathHelper.NormalizePath(pin.TargetPath));
            items.Add(new DockItem
            {
                Title = string.IsNullOrWhiteSpace(pin.DisplayName) ? Path.GetFileNameWithoutExtension(pin.TargetPath) : pin.DisplayName,
                ImagePath = pin.TargetPath,
                IsPinned = true,
                Pin = pin,
                Section = DockSection.Pinned,
                RepresentativeHwnd = TakeRunningMatch(free, pin.TargetPath)
            });
        }

        foreach (var path in _recentApps.GetPaths())
        {
            if (pinned.Contains(ProcessPathHelper.NormalizePath(path)))
                continue;
            if (!File.Exists(path))
            {
                _recentApps.RemovePath(path);
                continue;
            }

            items.Add(new DockItem
            {
                Title = Path.GetFileNameWithoutExtension(path),
                ImagePath = path,
                Section = DockSection.Recent,
                RepresentativeHwnd = TakeRunningMatch(free, path)
            });
        }

        foreach (var g in free.Values)
        {
            items.Add(new DockItem
            {
                Title = g.Title,
                ImagePath = g.ExePath,
                GroupKey = g.GroupKey,
                Section = DockSection.Running,
                RepresentativeHwnd = g.RepresentativeHwnd
            });
        }

        // Rebuilt only on change, so icons and open tooltips are not recreated every second.
        if (items.Select(Signature).SequenceEqual(_items.Select(Signature)))
            return;
        _items = items;
        DockItems.ItemsSource = items;
    }

    private static (DockSection, string, string, nint) Signature(DockItem i)
        => (i.Section, i.Title, i.ImagePath, i.RepresentativeHwnd);

    private static nint TakeRunningMatch(Dictionary<string, RunningGroup> free, string path)
    {
        var match = DockRecentRunningMatch.PickMatchForRecent(free, path, ProcessPathHelper.NormalizePath(path));
        if (match == null)
            return IntPtr.Zero;
        free.Remove(match.GroupKey);
        return match.RepresentativeHwnd;
    }

    private void DockItem_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not DockItem item)
            return;
        if (item.ToolKind == DockToolKind.Spotlight)
            _spotlight.ShowAndFocus();
        else if (item.IsRunning)
            ForegroundHelper.BringToFront(item.RepresentativeHwnd);
        else if (!WindowEnumerationService.TryBringToFrontForExecutable(item.ImagePath, DockNativeHandle))
            Launch(item);
    }

    private static void Launch(DockItem item)
    {
        try
        {
            var appId = item.Pin?.AppUserModelId;
            Process.Start(string.IsNullOrWhiteSpace(appId)
                ? new ProcessStartInfo(item.ImagePath) { Arguments = item.Pin?.Arguments ?? "", UseShellExecute = true }
                : new ProcessStartInfo("explorer.exe", @"shell:AppsFolder\" + appId) { UseShellExecute = true });
        }
        catch
        {
            /* ignore */
        }
    }

    private void DockItem_OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not DockItem item || item.Section == DockSection.Tool)
            return;
        if (item.Pin != null)
            _settings.Pins.Remove(item.Pin);
        else
            _settings.Pins.Add(new PinEntry { TargetPath = item.ImagePath, DisplayName = item.Title });
        _settingsStore.Save(_settings);
        RefreshItems();
        e.Handled = true;
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Hotkeys are unregistered here, while the window handle still exists.
        _refreshTimer.Stop();
        _dockHotkey?.Dispose();
        _spotlightHotkey?.Dispose();
        _tray.Dispose();
        TaskbarService.SetTaskbarsVisible(true);
    }

    private void Window_Closed(object? sender, EventArgs e) => Application.Current.Shutdown();
}

/// <summary>Symbol der Datei hinter einem Pfad, je Pfad einmal geladen.</summary>
internal sealed class FileIconConverter : IValueConverter
{
    private readonly Dictionary<string, ImageSource?> _cache = new(StringComparer.OrdinalIgnoreCase);

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string path || !File.Exists(path))
            return null;
        if (_cache.TryGetValue(path, out var image))
            return image;
        try
        {
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            image = icon == null
                ? null
                : Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
        catch
        {
            image = null;
        }

        _cache[path] = image;
        return image;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
