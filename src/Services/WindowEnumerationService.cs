/*
 * Lists top-level windows that would appear on the taskbar and groups them by the executable that
 * owns them, or finds and activates an open window of a given program. Both entry points filter
 * windows through IsTaskbarWindow and identify programs by normalized image path.
 * TryBringToFrontForExecutable hands the chosen window to ForegroundHelper.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using WindowsDock.Interop;

namespace WindowsDock.Services;

internal sealed class RunningGroup
{
    public required string GroupKey { get; init; }
    public required string Title { get; init; }
    public required string ExePath { get; init; }
    public nint RepresentativeHwnd { get; set; }
}

internal static class WindowEnumerationService
{
    private const uint WS_DISABLED = 0x08000000;

    public static IReadOnlyDictionary<string, RunningGroup> GetRunningGroups(nint excludeHwnd)
    {
        var rawHwnds = new List<nint>();
        var selfPid = Environment.ProcessId;
        // The callback only collects handles and skips excludeHwnd and this process's windows;
        // path lookups and titles are done after enumeration ends.
        NativeMethods.EnumWindows((h, _) =>
        {
            if (h == excludeHwnd)
                return true;

            NativeMethods.GetWindowThreadProcessId(h, out var pid);
            if (pid == selfPid)
                return true;

            if (IsTaskbarWindow(h))
                rawHwnds.Add(h);
            return true;
        }, IntPtr.Zero);

        var foreground = NativeMethods.GetForegroundWindow();

        var map = new Dictionary<string, RunningGroup>(StringComparer.OrdinalIgnoreCase);

        foreach (var h in rawHwnds)
        {
            NativeMethods.GetWindowThreadProcessId(h, out var pid);
            var path = ProcessPathHelper.TryGetProcessImagePath(pid);
            // Windows whose process path cannot be read are dropped, as are other processes
            // running this same executable.
            if (string.IsNullOrEmpty(path) || ProcessPathHelper.IsSameExecutableAsCurrentProcess(path))
                continue;

            // The buffer holds the reported length plus the terminating null; a window retitled
            // between the two calls gets a truncated title.
            var sb = new StringBuilder(NativeMethods.GetWindowTextLength(h) + 1);
            NativeMethods.GetWindowText(h, sb, sb.Capacity);
            var title = sb.ToString();

            var key = BuildGroupKey(path, title);
            // The first window of a key creates the group and stands for it; a later window
            // replaces it only when it is the foreground window. With windows A then B of one
            // program and B in front, B becomes the representative.
            if (!map.TryGetValue(key, out var grp))
            {
                grp = new RunningGroup
                {
                    GroupKey = key,
                    Title = string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(path) : title,
                    ExePath = path,
                    RepresentativeHwnd = h
                };
                map[key] = grp;
            }
            else if (h == foreground)
                grp.RepresentativeHwnd = h;
        }

        return map;
    }

    private static string BuildGroupKey(string exePath, string title)
    {
        // string.GetHashCode is randomized per process in .NET, so title-based keys are stable
        // only within one run, and a retitled window moves to a new group.
        var normalized = ProcessPathHelper.NormalizePath(exePath);
        /* Several Store UWP apps share ApplicationFrameHost.exe — split by window title. */
        if (string.Equals(Path.GetFileName(normalized), "applicationframehost.exe", StringComparison.OrdinalIgnoreCase))
            return normalized + "|" + title.GetHashCode(StringComparison.Ordinal);
        return normalized;
    }

    private static bool IsTaskbarWindow(nint hwnd)
    {
        if (!NativeMethods.IsWindowVisible(hwnd))
            return false;

        // GetParent answers the owner for owned popups; those are judged by the owner check below.
        var parent = NativeMethods.GetParent(hwnd);
        if (parent != IntPtr.Zero && parent != NativeMethods.GetWindow(hwnd, NativeMethods.GW_OWNER))
            return false;

        /* Na pulpicie Win10+ widać często cloaked (nie na aktualnym desktopie wirtualnym). */
        if (IsCloaked(hwnd))
            return false;

        var cls = new StringBuilder(256);
        GetClassName(hwnd, cls, cls.Capacity);
        var name = cls.ToString();
        if (name == "Shell_TrayWnd" || name == "Shell_SecondaryTrayWnd" || name == "Progman" || name == "WorkerW")
            return false;

        var ex = NativeMethods.GetWindowExStyle(hwnd);
        var owner = NativeMethods.GetWindow(hwnd, NativeMethods.GW_OWNER);
        // Owned windows and tool windows are listed only when marked WS_EX_APPWINDOW;
        // non-activating and disabled windows are never listed.
        if (owner != IntPtr.Zero && (ex & NativeMethods.WS_EX_APPWINDOW) == 0)
            return false;

        if ((ex & NativeMethods.WS_EX_TOOLWINDOW) != 0 && (ex & NativeMethods.WS_EX_APPWINDOW) == 0)
            return false;

        if ((ex & NativeMethods.WS_EX_NOACTIVATE) != 0)
            return false;

        if ((NativeMethods.GetWindowStyle(hwnd) & WS_DISABLED) != 0)
            return false;

        return true;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);

    private static bool IsCloaked(nint hwnd)
    {
        // A failed attribute query counts as not cloaked, so the window stays eligible.
        return NativeMethods.DwmGetWindowAttribute(hwnd, NativeMethods.DWMWA_CLOAKED, out var cloaked, sizeof(int)) ==
               0 && cloaked != 0;
    }

    /// <summary>
    /// Resolves a shortcut or program path to its executable, finds taskbar windows of that
    /// executable other than excludeHwnd, and activates one. It returns false when nothing
    /// resolves, the path cannot be normalized, the path is this program itself, or no window
    /// matches. True only means a window was handed to BringToFront, not that it reached the front.
    /// </summary>
    public static bool TryBringToFrontForExecutable(string launchPath, nint excludeHwnd)
    {
        var exe = ShellShortcut.ResolveToExecutable(launchPath);
        if (string.IsNullOrWhiteSpace(exe))
            return false;

        string normTarget;
        try
        {
            normTarget = ProcessPathHelper.NormalizePath(exe);
        }
        catch
        {
            return false;
        }

        if (ProcessPathHelper.IsSameExecutableAsCurrentProcess(exe))
            return false;

        var matches = new List<nint>();
        NativeMethods.EnumWindows((h, _) =>
        {
            if (h == excludeHwnd)
                return true;
            if (!IsTaskbarWindow(h))
                return true;

            NativeMethods.GetWindowThreadProcessId(h, out var pid);
            var path = ProcessPathHelper.TryGetProcessImagePath(pid);
            if (string.IsNullOrEmpty(path))
                return true;

            string normHave;
            try
            {
                normHave = ProcessPathHelper.NormalizePath(path);
            }
            catch
            {
                return true;
            }

            if (!string.Equals(normHave, normTarget, StringComparison.OrdinalIgnoreCase))
                return true;

            matches.Add(h);
            return true;
        }, IntPtr.Zero);

        if (matches.Count == 0)
            return false;

        var fg = NativeMethods.GetForegroundWindow();
        // If the program already owns the foreground window, that window is picked again;
        // otherwise the first match in enumeration order is used.
        var pick = matches.FirstOrDefault(h => h == fg);
        if (pick == IntPtr.Zero)
            pick = matches[0];

        ForegroundHelper.BringToFront(pick);
        return true;
    }
}
