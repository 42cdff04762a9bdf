/*
 * Reads a process's executable path by pid, reduces paths to a lowercase absolute form for
 * comparison, and checks whether a path is this program's own executable.
 */
using System.IO;
using System.Text;
using WindowsDock.Interop;

namespace WindowsDock.Services;

internal static class ProcessPathHelper
{
    public static string? TryGetProcessImagePath(uint pid)
    {
        var hProc = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (hProc == IntPtr.Zero) return null;
        try
        {
            // The buffer holds 4096 characters; sz goes in as that capacity and comes back as the
            // length written, and a failed query yields null.
            var sb = new StringBuilder(4096);
            var sz = sb.Capacity;
            return NativeMethods.QueryFullProcessImageName(hProc, 0, sb, ref sz) ? sb.ToString() : null;
        }
        finally { NativeMethods.CloseHandle(hProc); }
    }

    public static string NormalizePath(string path)
    {
        // For example, "C:\Apps\..\Tool.EXE" becomes "c:\tool.exe"; a path that GetFullPath
        // rejects is only trimmed and lowercased.
        try { return Path.GetFullPath(path).ToLowerInvariant(); }
        catch { return path.Trim().ToLowerInvariant(); }
    }

    /// <summary>Eigener Prozess (Dock selbst) — nicht in „Zuletzt gestartet“ aufnehmen.</summary>
    public static bool IsSameExecutableAsCurrentProcess(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var self = Environment.ProcessPath;
        if (string.IsNullOrEmpty(self)) return false;
        try
        {
            return string.Equals(
                NormalizePath(path),
                NormalizePath(self),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
