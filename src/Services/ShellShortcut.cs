/*
 * Resolves a .lnk path to its target through the WScript.Shell COM object and returns the trimmed
 * input for anything else.
 */
using System.IO;

namespace WindowsDock.Services;

/// <summary>Löst .lnk-Verknüpfungen auf den Zielpfad auf; andere Pfade bleiben unverändert.</summary>
internal static class ShellShortcut
{
    public static string ResolveToExecutable(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return path;
        var p = path.Trim();
        if (!p.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            return p;
        // A missing shortcut file is returned as it is rather than passed to the COM call.
        if (!File.Exists(p))
            return p;
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return p;
            dynamic? shell = Activator.CreateInstance(shellType);
            dynamic sc = shell!.CreateShortcut(p);
            var target = (string)sc.TargetPath;
            // An empty TargetPath falls through to returning the shortcut path itself.
            if (!string.IsNullOrEmpty(target))
                return target;
        }
        catch
        {
            // Fallback: Pfad bleibt wie angegeben
        }
        return p;
    }
}
