/*
 * Restores a window and makes it the foreground window. It briefly joins this thread's input state
 * to the threads of the current foreground window and of the target, so the foreground change is
 * allowed. Afterwards it detaches them in reverse order.
 */
namespace WindowsDock.Interop;

internal static class ForegroundHelper
{
    public static void BringToFront(nint hwnd)
    {
        if (hwnd == IntPtr.Zero || !NativeMethods.IsWindow(hwnd))
            return;

        NativeMethods.ShowWindow(hwnd, NativeMethods.SW_RESTORE);

        var fg = NativeMethods.GetForegroundWindow();
        var currentThread = NativeMethods.GetCurrentThreadId();
        var fgThread = fg != IntPtr.Zero ? NativeMethods.GetWindowThreadProcessId(fg, out _) : 0;
        var targetThread = NativeMethods.GetWindowThreadProcessId(hwnd, out var targetPid);

        // A thread cannot be attached to itself, so each attach is skipped when the other thread
        // is this one; each attach made here is undone by the matching check after the switch.
        if (fgThread != 0 && fgThread != currentThread)
            NativeMethods.AttachThreadInput(currentThread, fgThread, true);
        if (targetThread != currentThread)
            NativeMethods.AttachThreadInput(currentThread, targetThread, true);

        NativeMethods.SetForegroundWindow(hwnd);
        NativeMethods.AllowSetForegroundWindow(targetPid);

        if (targetThread != currentThread)
            NativeMethods.AttachThreadInput(currentThread, targetThread, false);
        if (fgThread != 0 && fgThread != currentThread)
            NativeMethods.AttachThreadInput(currentThread, fgThread, false);
    }
}
