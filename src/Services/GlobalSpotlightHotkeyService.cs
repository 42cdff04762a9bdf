/*
 * Applies the same pattern to Ctrl+Alt+Space: it tries a RegisterHotKey registration on the
 * supplied window and, on failure, falls back to a low-level keyboard hook watching the space key.
 * IsInstalled tells the caller whether either route is active. WM_HOTKEY messages carrying the
 * matching id are marked handled, and the callback is queued on the dispatcher.
 */
using System.Windows.Interop;
using System.Windows.Threading;
using WindowsDock.Interop;

namespace WindowsDock.Services;

/// <summary>
/// Globaler Hotkey (Ctrl+Alt+Leertaste): bevorzugt RegisterHotKey (WM_HOTKEY).
/// Fallback: <see cref="LowLevelHotkeyService"/>.
/// </summary>
internal sealed class GlobalSpotlightHotkeyService : IDisposable
{
    /// <summary>
    /// Must stay distinct from the dock hotkey id on the same window, since WndProc filters
    /// WM_HOTKEY by this value.
    /// </summary>
    private const int HotkeyId = 0x5750;
    private const uint VkSpace = 0x20;

    private readonly Dispatcher _dispatcher;
    private readonly Action _onCombo;
    private readonly LowLevelHotkeyService? _fallback;

    private HwndSource? _source;
    private HwndSourceHook? _wndHook;

    public bool UsesRegisterHotKey { get; }

    public bool IsInstalled => UsesRegisterHotKey || (_fallback?.IsInstalled ?? false);

    public GlobalSpotlightHotkeyService(Dispatcher dispatcher, HwndSource windowSource, Action onCombo)
    {
        _dispatcher = dispatcher;
        _onCombo = onCombo;
        const uint mods = 0x4003; // MOD_NOREPEAT | MOD_CONTROL | MOD_ALT
        if (NativeMethods.RegisterHotKey(windowSource.Handle, HotkeyId, mods, VkSpace))
        {
            UsesRegisterHotKey = true;
            _source = windowSource;
            _wndHook = WndProc;
            windowSource.AddHook(_wndHook);
        }
        else
        {
            // Only this branch leaves _source null, so Dispose then skips RemoveHook and
            // UnregisterHotKey and only disposes the hook.
            _fallback = new LowLevelHotkeyService(dispatcher, (int)VkSpace, onCombo);
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_HOTKEY && wParam.ToInt32() == HotkeyId)
        {
            handled = true;
            _dispatcher.BeginInvoke(_onCombo, DispatcherPriority.Normal);
        }

        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_source != null && _wndHook != null)
        {
            _source.RemoveHook(_wndHook);
            _wndHook = null;
        }

        if (_source != null)
        {
            NativeMethods.UnregisterHotKey(_source.Handle, HotkeyId);
            _source = null;
        }

        _fallback?.Dispose();
    }
}
