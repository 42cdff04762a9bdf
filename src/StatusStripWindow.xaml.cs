/*
 * Runs a small status strip next to the dock window. Once its native handle exists, it creates a
 * CPU performance counter and opens the default audio output endpoint. A 500 ms timer then
 * refreshes the clock, date, smoothed CPU load, battery state and, while the slider is open, the
 * volume. Later positioning goes through DoApplyLayoutAndZOrder, which takes its height from the
 * main window and anchors the strip bottom-right on the full monitor in dock mode or on the work
 * area otherwise. It also sets the matching z-order band and tells the main window when the width
 * changes. Clicking the volume icon toggles a slider that writes the master volume.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using WindowsDock.Interop;

namespace WindowsDock;

/// <summary>Kompakte Leiste mit Lautstärke / CPU / Akku / Uhr unten rechts auf dem Monitor des Docks.</summary>
public partial class StatusStripWindow : Window
{
    // SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW
    private const uint StatusZOrderFlags = 0x0053;

    /// <summary>
    /// Supplies the dock's height, monitor, native handle and dock-mode flag, and receives
    /// width-change notifications.
    /// </summary>
    private readonly MainWindow _mainWindow;
    /// <summary>
    /// Zero until SourceInitialized; ApplyStatusZOrder does nothing while it is zero.
    /// </summary>
    private IntPtr _hwnd;
    /// <summary>
    /// Counts consecutive layout passes that found no usable size; capped at 48 retries and reset
    /// to 0 after a successful pass.
    /// </summary>
    private int _layoutRetries;
    private bool _firstContentLayoutDone;

    private PerformanceCounter? _cpuCounter;
    private MMDevice? _audioDevice;
    /// <summary>
    /// Exponentially smoothed CPU percentage; -1 means no sample yet, so the first reading is taken
    /// as is.
    /// </summary>
    private double _smoothedCpu = -1;
    /// <summary>Letzte gemeldete Pill-Breite (DIP) für <see cref="MainWindow.NotifyStatusStripLayoutChanged"/>, um Feedback-Schleifen zu begrenzen.</summary>
    private double _lastReserveNotifyWidth = -1;
    private readonly DispatcherTimer _tickTimer;
    /// <summary>
    /// Set while the slider is moved from the system volume, so its ValueChanged handler does not
    /// write the same value back.
    /// </summary>
    private bool _volumeProgrammatic;
    /// <summary>
    /// True between mouse down and mouse up on the slider, so the timer does not overwrite the
    /// value being dragged.
    /// </summary>
    private bool _volumeDragging;

    public StatusStripWindow(MainWindow mainWindow)
    {
        _mainWindow = mainWindow;
        InitializeComponent();
        WindowStartupLocation = WindowStartupLocation.Manual;
        ShowActivated = false;
        // Rough placement in the primary work area until the first render triggers the real
        // monitor-based layout.
        var wa = SystemParameters.WorkArea;
        Left = wa.Right - 300;
        Top = wa.Bottom - 44;
        ContentRendered += OnContentRenderedFirstLayout;

        _tickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _tickTimer.Tick += OnTickTimer;
    }

    /// <summary>Synchron auf WorkArea + DIP-Monitor legen.</summary>
    internal void ApplyLayoutAndZOrderSync(Rect workDip, Rect monitorDip)
    {
        // Off-thread callers block until the layout has been applied on the UI thread at Render
        // priority.
        if (!Dispatcher.CheckAccess())
            Dispatcher.Invoke(() => DoApplyLayoutAndZOrder(workDip, monitorDip), DispatcherPriority.Render);
        else
            DoApplyLayoutAndZOrder(workDip, monitorDip);
    }

    private void OnContentRenderedFirstLayout(object? sender, EventArgs e)
    {
        if (_firstContentLayoutDone)
            return;
        _firstContentLayoutDone = true;
        ContentRendered -= OnContentRenderedFirstLayout;
        DoApplyLayoutAndZOrderFromMonitor();
    }

    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        _hwnd = (PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource)?.Handle ?? nint.Zero;
        try
        {
            DwmHelper.ApplyDockChrome(this);
        }
        catch
        {
        }

        try
        {
            _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            // Rate counters return 0 on their first NextValue, so this priming call lets the first
            // timer tick report a real load.
            _cpuCounter.NextValue();
        }
        catch
        {
            _cpuCounter = null;
        }

        TryRefreshAudioDevice();
        _tickTimer.Start();
        UpdateClockAndDate();
        UpdateBattery();
    }

    private void TryRefreshAudioDevice()
    {
        try
        {
            // Releases the previous endpoint before looking up the default one again; any failure
            // leaves no device, and volume calls retry the lookup later.
            _audioDevice?.Dispose();
            using var enumerator = new MMDeviceEnumerator();
            _audioDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        }
        catch
        {
            _audioDevice = null;
        }
    }

    private void OnTickTimer(object? sender, EventArgs e)
    {
        UpdateClockAndDate();
        UpdateCpu();
        UpdateBattery();
        // Keeps the open slider in step with volume changes made elsewhere, except while the user
        // drags it.
        if (VolumeSliderHost.Visibility == Visibility.Visible && !_volumeDragging)
            SyncVolumeFromSystem();
    }

    private void UpdateClockAndDate()
    {
        ClockText.Text = DateTime.Now.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        DateText.Text = DateTime.Now.ToString("d", System.Globalization.CultureInfo.CurrentCulture);
    }

    private void UpdateCpu()
    {
        if (_cpuCounter is null)
        {
            CpuText.Text = "—%";
            return;
        }

        try
        {
            double raw = _cpuCounter.NextValue();
            raw = Math.Clamp(raw, 0, 100);
            // Example: smoothed 20 and a raw 60 give 20 + 40 × 0.35 = 34, so spikes show up over a
            // few ticks.
            if (_smoothedCpu < 0)
                _smoothedCpu = raw;
            else
                _smoothedCpu += (raw - _smoothedCpu) * 0.35;
            CpuText.Text = $"{(int)Math.Round(_smoothedCpu)}%";
        }
        catch
        {
            CpuText.Text = "—%";
        }
    }

    private void UpdateBattery()
    {
        // Hart fixierte ARGB-Farben (nie null).
        void ApplyBatteryLook(Color accent, Color fill)
        {
            var border = new SolidColorBrush(accent);
            var fillBr = new SolidColorBrush(fill);
            BatteryShell.BorderBrush = border;
            BatteryChargeFill.Background = fillBr;
            BatteryPercentText.Foreground = border;
        }

        try
        {
            SystemPowerStatus sps = default;
            // If the power status call fails, a grey near-empty gauge with a placeholder is shown.
            if (!NativeMethods.GetSystemPowerStatus(ref sps))
            {
                BatteryFillScale.ScaleY = 0.12;
                ApplyBatteryLook(
                    Color.FromArgb(0xE6, 0xC8, 0xC8, 0xC8),
                    Color.FromArgb(0x78, 0xC8, 0xC8, 0xC8));
                BatteryPercentText.Text = "—%";
                BatteryIconHost.ToolTip = "Akku unbekannt";
                return;
            }

            // Win32 power status conventions: ACLineStatus 1 is online, flag 8 is charging, flag
            // 128 means no system battery, and percent 255 means unknown.
            bool ac = sps.ACLineStatus == 1;
            bool charging = (sps.BatteryFlag & 8) != 0;
            bool noBattery = (sps.BatteryFlag & 128) != 0;
            byte pct = sps.BatteryLifePercent;

            if (noBattery)
            {
                BatteryFillScale.ScaleY = 1.0;
                ApplyBatteryLook(
                    Color.FromArgb(0xE6, 0xBE, 0xDC, 0xFF),
                    Color.FromArgb(0xB4, 0x78, 0xB4, 0xDC));
                BatteryPercentText.Text = ac ? "AC" : "—%";
                BatteryIconHost.ToolTip = ac ? "Netzbetrieb (kein Akku)" : "Kein Akku";
                return;
            }

            if (pct == 255)
            {
                BatteryFillScale.ScaleY = 0.12;
                ApplyBatteryLook(
                    Color.FromArgb(0xE6, 0xC8, 0xC8, 0xC8),
                    Color.FromArgb(0x78, 0xC8, 0xC8, 0xC8));
                BatteryPercentText.Text = "—%";
                BatteryIconHost.ToolTip = ac ? "Netzbetrieb" : "Ladestand unbekannt";
                return;
            }

            int p = Math.Clamp((int)pct, 0, 100);
            // A minimum fill keeps the gauge visible: 0% gives 0.04, 5% gives 0.08, 60% gives 0.6.
            BatteryFillScale.ScaleY = Math.Max(p == 0 ? 0.04 : 0.08, p / 100.0);

            Color accent;
            Color fill;
            // Branch order matters: low charge on battery wins, then charging or nearly full on
            // mains, and otherwise neutral colours.
            if (p <= 15 && !ac)
            {
                accent = Color.FromArgb(0xFF, 0xFF, 0x8C, 0x78);
                fill = Color.FromArgb(0xDC, 0xFF, 0x64, 0x5A);
            }
            else if (charging || (ac && p >= 95))
            {
                accent = Color.FromArgb(0xFF, 0xA0, 0xDC, 0xFF);
                fill = Color.FromArgb(0xDC, 0x5A, 0xB4, 0xE6);
            }
            else
            {
                accent = Color.FromArgb(0xFF, 0xE8, 0xE8, 0xE8);
                fill = Color.FromArgb(0xDC, 0xC8, 0xC8, 0xC8);
            }

            ApplyBatteryLook(accent, fill);
            BatteryPercentText.Text = $"{p}%";
            BatteryIconHost.ToolTip = $"{p}%{(charging || ac ? " · Laden/Netz" : "")}";
        }
        catch
        {
            BatteryFillScale.ScaleY = 0.12;
            BatteryPercentText.Text = "—%";
            ApplyBatteryLook(
                Color.FromArgb(0xE6, 0xC8, 0xC8, 0xC8),
                Color.FromArgb(0x78, 0xC8, 0xC8, 0xC8));
        }
    }

    private void VolumeIconHost_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The window-level preview handler skips clicks on this icon, so only this toggle opens or
        // closes the slider.
        e.Handled = true;
        if (VolumeSliderHost.Visibility == Visibility.Visible)
            HideVolumeSlider();
        else
            ShowVolumeSlider();
    }

    private void ShowVolumeSlider()
    {
        VolumeSliderHost.Visibility = Visibility.Visible;
        SyncVolumeFromSystem();
        ApplyLayoutAndZOrder();
    }

    private void HideVolumeSlider()
    {
        VolumeSliderHost.Visibility = Visibility.Collapsed;
        // Clears the drag flag in case the mouse-up never reached the slider, so the timer sync
        // resumes.
        _volumeDragging = false;
        ApplyLayoutAndZOrder();
    }

    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (VolumeSliderHost.Visibility != Visibility.Visible)
            return;
        if (e.OriginalSource is not DependencyObject src)
            return;
        // Clicks inside the slider or on its icon are left alone; any other press in the window
        // closes the slider.
        if (IsVisualDescendant(src, VolumeSliderHost) || IsVisualDescendant(src, VolumeIconHost))
            return;
        HideVolumeSlider();
    }

    private static bool IsVisualDescendant(DependencyObject leaf, DependencyObject ancestor)
    {
        // Walks visual parents from the clicked element up to the root; reaching the given
        // ancestor means the element lies inside it.
        for (DependencyObject? walk = leaf; walk is not null; walk = VisualTreeHelper.GetParent(walk))
        {
            if (ReferenceEquals(walk, ancestor))
                return true;
        }

        return false;
    }

    private void SyncVolumeFromSystem()
    {
        if (_audioDevice is null)
            TryRefreshAudioDevice();
        if (_audioDevice is null)
            return;
        try
        {
            float level = _audioDevice.AudioEndpointVolume.MasterVolumeLevelScalar;
            _volumeProgrammatic = true;
            // The endpoint scalar runs 0..1 and the slider 0..100, so 0.437 becomes 44.
            VolumeSlider.Value = Math.Round(level * 100f);
        }
        catch
        {
            // On failure the endpoint is looked up again so the next call can use the current
            // default device.
            TryRefreshAudioDevice();
        }
        finally
        {
            // Cleared in finally so a failure cannot leave later slider moves ignored.
            _volumeProgrammatic = false;
        }
    }

    private void VolumeSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_volumeProgrammatic)
            return;
        if (_audioDevice is null)
            TryRefreshAudioDevice();
        if (_audioDevice is null)
            return;
        try
        {
            float v = (float)(VolumeSlider.Value / 100.0);
            v = Math.Clamp(v, 0f, 1f);
            _audioDevice.AudioEndpointVolume.MasterVolumeLevelScalar = v;
        }
        catch
        {
            TryRefreshAudioDevice();
        }
    }

    private void VolumeSlider_OnPreviewMouseDown(object sender, MouseButtonEventArgs e) => _volumeDragging = true;

    private void VolumeSlider_OnPreviewMouseUp(object sender, MouseButtonEventArgs e) => _volumeDragging = false;

    internal void ApplyLayoutAndZOrder()
    {
        // Queued rather than run inline, so callers on the UI thread return before the window is
        // measured.
        Dispatcher.BeginInvoke(new Action(DoApplyLayoutAndZOrderFromMonitor), DispatcherPriority.Render);
    }

    private void DoApplyLayoutAndZOrderFromMonitor()
    {
        MainWindow.ResolveMonitorWorkAndScreen(PresentationSource.FromVisual(_mainWindow), _mainWindow.DockNativeHandle, out var monitorWorkDip, out var monitorScreenDip);
        DoApplyLayoutAndZOrder(monitorWorkDip, monitorScreenDip);
    }

    /// <param name="workDip">WorkArea (DIP) des Dock-Monitors, genutzt außerhalb des Dock-Modus.</param>
    /// <param name="monitorDip">Voller Monitor (DIP) des Dock-Monitors, genutzt im Dock-Modus.</param>
    private void DoApplyLayoutAndZOrder(Rect workDip, Rect monitorDip)
    {
        UpdateLayout();
        // Matches the dock's height; a zero or NaN height leaves Height unchanged.
        double hContent = _mainWindow.ActualHeight;
        if (hContent > 0 && !double.IsNaN(hContent))
        {
            if (VolumeSliderHost.Visibility != Visibility.Visible)
                Height = hContent;
            else
            {
                // With the slider open, the window is first made 96 DIP taller and laid out, then
                // kept at the larger of the dock height and the resulting actual height.
                Height = hContent + 96;
                UpdateLayout();
                Height = Math.Max(hContent, ActualHeight);
            }
        }

        UpdateLayout();
        double wPill = ActualWidth;
        double hPill = ActualHeight;
        // With no size yet, the pass retries at Loaded priority up to 48 times, then stops until
        // the next explicit request.
        if (wPill <= 0 || double.IsNaN(wPill) || hPill <= 0 || double.IsNaN(hPill))
        {
            if (_layoutRetries++ < 48)
                Dispatcher.BeginInvoke(new Action(DoApplyLayoutAndZOrderFromMonitor), DispatcherPriority.Loaded);
            return;
        }

        _layoutRetries = 0;
        // Dock mode anchors to the full monitor edge; otherwise the strip anchors to the work
        // area, which excludes the taskbar.
        Rect screen = _mainWindow.IsDockModeActive ? monitorDip : workDip;
        Left = screen.Right - wPill;
        // Example: a bottom of 1080 and a 48-high pill give Top 1030, leaving a 2 DIP gap.
        Top = screen.Bottom - hPill - 2;
        ApplyStatusZOrder();
        // Notifies only when the width has moved by more than 0.5 DIP, at idle priority, so the
        // dock reacts after this pass; 212.3 after 212.0 is ignored.
        if (wPill > 0 && Math.Abs(wPill - _lastReserveNotifyWidth) > 0.5)
        {
            _lastReserveNotifyWidth = wPill;
            Dispatcher.BeginInvoke(
                new Action(() => _mainWindow.NotifyStatusStripLayoutChanged()),
                DispatcherPriority.ApplicationIdle);
        }
    }

    private void ApplyStatusZOrder()
    {
        if (_hwnd == IntPtr.Zero)
            return;
        if (_mainWindow.IsDockModeActive)
        {
            Topmost = true;
            // Über dem Dock im HWND_TOPMOST-Band.
            NativeMethods.SetWindowPos(
                _hwnd,
                NativeMethods.HWND_TOPMOST,
                0,
                0,
                0,
                0,
                StatusZOrderFlags);
        }
        else
        {
            Topmost = false;
            // Leaves the topmost band first, then raises the window to the top of the normal band
            // without moving, resizing or activating it.
            NativeMethods.SetWindowPos(
                _hwnd,
                NativeMethods.HWND_NOTOPMOST,
                0,
                0,
                0,
                0,
                StatusZOrderFlags);
            NativeMethods.SetWindowPos(
                _hwnd,
                NativeMethods.HWND_TOP,
                0,
                0,
                0,
                0,
                StatusZOrderFlags);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the timer before disposing the counter and the audio device, so no tick uses them
        // afterwards.
        _tickTimer.Stop();
        _cpuCounter?.Dispose();
        _cpuCounter = null;
        _audioDevice?.Dispose();
        _audioDevice = null;
        base.OnClosed(e);
    }
}
