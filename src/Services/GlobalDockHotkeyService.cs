/*
 * Registers Ctrl+Alt+D as a system-wide hotkey on the given window and runs the callback through
 * the dispatcher when it fires. If RegisterHotKey fails, for example because another program
 * already holds the combination, a LowLevelHotkeyService keyboard hook takes over instead. Dispose
 * removes the message hook and unregisters the hotkey, or disposes the fallback.
 */
using System.Windows.Interop;
using System.Windows.Threading;
using WindowsDock.Interop;

namespace WindowsDock.Services;

/// <summary>
/// Ctrl+Alt+D (Dock) — wie beim Spotlight: bevorzugt <see cref="NativeMethods.RegisterHotKey"/>.
/// <see cref="LowLevelHotkeyService"/> ist die Ersatzlösung.
/// </summary>
internal sealed class GlobalDockHotkeyService : IDisposable
{
    /// <summary>
    /// Identifies this registration to RegisterHotKey, UnregisterHotKey and the WM_HOTKEY check; it
    /// differs from the spotlight id so both hotkeys can share one window.
    /// </summary>
    private const int HotkeyId = 0x5744;
    /// <summary>VK_D (Strg+Alt+D).</summary>
    private const uint VkD = 0x44;

    private readonly Dispatcher _dispatcher;
    private readonly Action _onCombo;
    private readonly LowLevelHotkeyService? _fallback;

    private HwndSource? _source;
    private HwndSourceHook? _wndHook;

    public bool UsesRegisterHotKey { get; }

    public bool IsInstalled => UsesRegisterHotKey || (_fallback?.IsInstalled ?? false);

    public GlobalDockHotkeyService(Dispatcher dispatcher, HwndSource windowSource, Action onCombo)
    {
        _dispatcher = dispatcher;
        _onCombo = onCombo;
        const uint mods = 0x4003; // MOD_NOREPEAT | MOD_CONTROL | MOD_ALT
        if (NativeMethods.RegisterHotKey(windowSource.Handle, HotkeyId, mods, VkD))
        {
            UsesRegisterHotKey = true;
            _source = windowSource;
            _wndHook = WndProc;
            // The hook delegate is kept in a field so the same instance can later be passed to
            // RemoveHook.
            windowSource.AddHook(_wndHook);
        }
        else
        {
            _fallback = new LowLevelHotkeyService(dispatcher, (int)VkD, onCombo);
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_HOTKEY && wParam.ToInt32() == HotkeyId)
        {
            handled = true;
            // BeginInvoke queues the callback rather than running it inside the window procedure.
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
