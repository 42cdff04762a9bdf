/*
 * Asks the Desktop Window Manager to give a WPF window rounded corners and the transient-window
 * system backdrop; windows with transparency, or with no native handle yet, are left unchanged.
 */
using System.Windows;
using System.Windows.Interop;

namespace WindowsDock.Interop;

internal static class DwmHelper
{
    public static void ApplyDockChrome(Window window)
    {
        if (window.AllowsTransparency)
            return;

        // The handle is still zero until the window's native window has been created, so calling
        // this too early does nothing.
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
            return;

        int DWMWCP_ROUND = 2;
        NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DWMWA_WINDOW_CORNER_PREFERENCE,
            ref DWMWCP_ROUND, System.Runtime.InteropServices.Marshal.SizeOf<int>());

        int DWMSBT_TRANSIENTWINDOW = 3;
        NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DWMWA_SYSTEMBACKDROP_TYPE,
            ref DWMSBT_TRANSIENTWINDOW, System.Runtime.InteropServices.Marshal.SizeOf<int>());
    }
}
