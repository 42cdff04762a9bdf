using Microsoft.Win32;

namespace WindowsDock.Services;

/// <summary>
/// Autostart über HKCU\Run — gleicher Mechanismus wie die meisten Windows-Apps, ohne Admin.
/// </summary>
internal static class AutostartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "WindowsDock";

    public static void SetEnabled(bool enable)
    {
        // If the Run key cannot be opened, autostart stays unchanged; the key is never created
        // here.
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        if (key == null) return;

        if (enable)
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            // Quoted so that a path containing spaces is read as a single executable.
            key.SetValue(ValueName, $"\"{exe}\"");
        }
        else
        {
            try
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
            catch
            {
                // leer lassen
            }
        }
    }

    /// <summary>Stellt sicher, dass Registry mit <see cref="AppSettings.StartWithWindows"/> übereinstimmt.</summary>
    public static void SyncWithSettings(bool startWithWindows)
    {
        // Writes on every call in both directions, so a moved executable gets its Run entry
        // updated to the current path.
        if (startWithWindows)
            SetEnabled(true);
        else
            SetEnabled(false);
    }
}
