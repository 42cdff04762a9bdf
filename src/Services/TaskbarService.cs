/*
 * Finds the main and secondary taskbar windows by class name and shows or hides all of them
 * together.
 */
using WindowsDock.Interop;

namespace WindowsDock.Services;

internal static class TaskbarService
{
    public static IEnumerable<nint> EnumerateTaskbarHandles()
    {
        var primary = NativeMethods.FindWindow("Shell_TrayWnd", null);
        if (primary != IntPtr.Zero)
            yield return primary;

        nint secondary = IntPtr.Zero;
        while (true)
        {
            // Passing the previous handle continues the search after it, until zero marks the end.
            secondary = NativeMethods.FindWindowEx(IntPtr.Zero, secondary, "Shell_SecondaryTrayWnd", null);
            if (secondary == IntPtr.Zero)
                break;
            yield return secondary;
        }
    }

    public static void SetTaskbarsVisible(bool visible)
    {
        const int SW_SHOW = 5;
        var cmd = visible ? SW_SHOW : NativeMethods.SW_HIDE;
        foreach (var h in EnumerateTaskbarHandles())
        {
            // The iterator is lazy, so a handle can vanish between being found and being used; it
            // is checked first.
            if (NativeMethods.IsWindow(h))
                NativeMethods.ShowWindow(h, cmd);
        }
    }
}
