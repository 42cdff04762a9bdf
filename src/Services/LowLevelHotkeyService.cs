/*
 * Installs a global WH_KEYBOARD_LL hook and watches key-down events for one trigger key pressed
 * while Ctrl and Alt are both held. Matches are debounced, and the callback is queued on the
 * dispatcher. Every event, matched or not, is passed on with CallNextHookEx, so other programs
 * still receive the keys. IsInstalled reflects whether SetWindowsHookEx returned a handle.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace WindowsDock.Services;

/// <summary>
/// Globaler Tastatur-Hook (WH_KEYBOARD_LL) als Ersatz für RegisterHotKey: löst bei Strg+Alt+Taste aus.
/// </summary>
internal sealed class LowLevelHotkeyService : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int HcAction = 0;
    private const int WmKeydown = 0x0100;
    private const int WmSyskeydown = 0x0104;

    private const int VkControl = 0x11;
    private const int VkMenu = 0x12;

    /// <summary>
    /// The delegate handed to SetWindowsHookEx is held here so the garbage collector does not free
    /// it while native code can still call it.
    /// </summary>
    private readonly HookProc _proc;
    private IntPtr _hook;
    private readonly object _gate = new();
    private readonly Dispatcher _dispatcher;
    private readonly int _vkTrigger;
    private readonly Action _onCombo;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first match always fires.
    /// </summary>
    private DateTime _lastFireUtc;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct
    {
        public int vkCode;
        public int scanCode;
        public int flags;
        public int time;
        public IntPtr dwExtraInfo;
    }

    private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

    public bool IsInstalled => _hook != IntPtr.Zero;

    public LowLevelHotkeyService(Dispatcher dispatcher, int vkTrigger, Action onCombo)
    {
        _dispatcher = dispatcher;
        _vkTrigger = vkTrigger;
        _onCombo = onCombo;
        _proc = KeyboardHookCallback;
        // A zero module handle and thread id 0 make the hook global; a zero result leaves
        // IsInstalled false.
        _hook = SetWindowsHookEx(WhKeyboardLl, _proc, IntPtr.Zero, 0);
    }

    private IntPtr KeyboardHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // WM_SYSKEYDOWN is included because keys pressed while Alt is held arrive as system
        // key-downs.
        if (nCode == HcAction && (wParam == WmKeydown || wParam == WmSyskeydown))
        {
            var kb = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
            if (kb.vkCode == _vkTrigger && IsCtrlAndAltDown())
            {
                var now = DateTime.UtcNow;
                lock (_gate)
                {
                    // Holding the key produces repeated key-downs: a press at 0 ms fires, repeats
                    // at 30 ms and 60 ms are dropped, and a new press at 500 ms fires again.
                    if ((now - _lastFireUtc).TotalMilliseconds < 450)
                        return CallNextHookEx(_hook, nCode, wParam, lParam);
                    _lastFireUtc = now;
                }

                _dispatcher.BeginInvoke(_onCombo, DispatcherPriority.Normal);
            }
        }

        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private static bool IsCtrlAndAltDown()
    {
        return (GetAsyncKeyState(VkControl) & 0x8000) != 0
               && (GetAsyncKeyState(VkMenu) & 0x8000) != 0;
    }

    public void Dispose()
    {
        if (_hook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }

        GC.KeepAlive(_proc);
    }
}
