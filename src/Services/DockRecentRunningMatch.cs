/*
 * Maps a recently launched path to one of the currently running window groups. PickMatchForRecent
 * first collects direct matches by group key, normalized executable path or resolved shortcut
 * target. Only if there are none does it scan ApplicationFrameHost groups whose window title
 * mentions the recent program's version-info names or file name. Either candidate list is narrowed
 * by PickPreferredWindow, which favours the group owning the foreground window. Paths are compared
 * through ProcessPathHelper.NormalizePath, and shortcuts are resolved through ShellShortcut.
 */
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using WindowsDock.Interop;
using WindowsDock.Models;

namespace WindowsDock.Services;

/// <summary>
/// Ordnet einen „Zuletzt gestartet“-Eintrag einer laufenden Fenstergruppe zu (auch Apps im ApplicationFrameHost).
/// </summary>
internal static class DockRecentRunningMatch
{
    private const string ApplicationFrameHostFileName = "ApplicationFrameHost.exe";

    /// <summary>
    /// Only the file name is compared, so ApplicationFrameHost.exe in any folder matches; null,
    /// empty or whitespace input returns false.
    /// </summary>
    public static bool IsApplicationFrameHostExe(string? exePath)
        => !string.IsNullOrWhiteSpace(exePath)
           && string.Equals(Path.GetFileName(exePath.Trim()), ApplicationFrameHostFileName,
               StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 1) Pfad, Verknüpfungs-Ziel oder GroupKey passt zu einer <see cref="RunningGroup"/>.
    /// 2) Wenn 1 leer: ApplicationFrameHost, dessen Fenstertitel zur Beschreibung, zum Produktnamen oder Dateinamen des Recent-Eintrags passt.
    /// </summary>
    public static RunningGroup? PickMatchForRecent(
        IReadOnlyDictionary<string, RunningGroup> running,
        string recentPath,
        string recentNorm)
    {
        var direct = new List<RunningGroup>();
        foreach (var g in running.Values)
        {
            if (IsDirectPathOrGroupKeyMatch(g, recentPath, recentNorm))
                direct.Add(g);
        }

        if (direct.Count > 0)
            return PickPreferredWindow(direct);

        // The frame-host pass runs only when the direct pass found nothing, so a real path match
        // always wins over a title guess.
        var frameHost = new List<RunningGroup>();
        foreach (var g in running.Values)
        {
            if (IsApplicationFrameHostExe(g.ExePath)
                && FrameHostTitleMatchesRecentExecutable(g.Title, recentPath))
            {
                frameHost.Add(g);
            }
        }

        if (frameHost.Count > 0)
            return PickPreferredWindow(frameHost);

        // null means no running group corresponds to the recent entry.
        return null;
    }

    private static bool IsDirectPathOrGroupKeyMatch(RunningGroup g, string recentPath, string recentNorm)
    {
        // The cheap string comparisons come first; the shortcut resolution below may create a COM
        // object for a .lnk path and runs once per group whenever these fail.
        if (recentNorm.Equals(g.GroupKey, StringComparison.OrdinalIgnoreCase))
            return true;

        var grpNorm = ProcessPathHelper.NormalizePath(g.ExePath);
        if (recentNorm.Equals(grpNorm, StringComparison.OrdinalIgnoreCase))
            return true;

        var shortcutTargetExe = ShellShortcut.ResolveToExecutable(recentPath);
        if (string.IsNullOrWhiteSpace(shortcutTargetExe))
            return false;

        var shortcutNorm = ProcessPathHelper.NormalizePath(shortcutTargetExe);
        return shortcutNorm.Equals(grpNorm, StringComparison.OrdinalIgnoreCase)
               || shortcutNorm.Equals(g.GroupKey, StringComparison.OrdinalIgnoreCase);
    }

    private static bool FrameHostTitleMatchesRecentExecutable(string windowTitle, string recentPath)
    {
        if (string.IsNullOrWhiteSpace(windowTitle))
            return false;
        try
        {
            var exe = ShellShortcut.ResolveToExecutable(recentPath);
            // A shortcut whose target no longer exists falls back to the recent path itself, so it
            // can still match through its own file name stem.
            if (!File.Exists(exe))
                exe = recentPath;
            if (!File.Exists(exe))
                return false;

            var vi = FileVersionInfo.GetVersionInfo(exe);
            foreach (var candidate in new[] { vi.FileDescription, vi.ProductName })
            {
                if (string.IsNullOrWhiteSpace(candidate))
                    continue;
                var c = candidate.Trim();
                // One-character names are skipped because they would be found inside many titles.
                if (c.Length < 2)
                    continue;
                if (windowTitle.Contains(c, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            var stem = Path.GetFileNameWithoutExtension(exe);
            // The stem needs three or more characters: "ab.exe" with stem "ab" is ignored, while
            // "notes.exe" matches a title such as "Notes - Untitled".
            if (stem.Length >= 3 && windowTitle.Contains(stem, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        catch
        {
            // ignore
        }

        return false;
    }

    private static RunningGroup PickPreferredWindow(IReadOnlyList<RunningGroup> groups)
    {
        var fg = NativeMethods.GetForegroundWindow();
        foreach (var g in groups)
        {
            if (g.RepresentativeHwnd == fg)
                return g;
        }

        // No candidate owns the foreground window, so the first one in dictionary enumeration
        // order is returned; the list is never empty here because both callers check Count first.
        return groups[0];
    }
}
