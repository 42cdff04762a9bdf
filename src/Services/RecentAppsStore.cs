/*
 * Keeps a most-recent-first list of launched program paths in a JSON file under the roaming
 * application data folder. GetPaths reads and deduplicates the file on every call. Touch and
 * RemovePath start from that list, change it and write the whole file back through SaveList.
 * Duplicates are found through ProcessPathHelper.NormalizePath, while the stored strings keep
 * their original casing and are only trimmed.
 */
using System.IO;
using System.Text.Json;

namespace WindowsDock.Services;

/// <summary>
/// Zuletzt gestartete Programme (JSON in %AppData%\WindowsDock\recent-apps.json).
/// </summary>
internal sealed class RecentAppsStore
{
    private readonly string _path;
    private const int MaxEntries = 20;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private sealed class FileModel
    {
        public List<string> Paths { get; set; } = new();
    }

    public RecentAppsStore()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WindowsDock");
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "recent-apps.json");
    }

    public IReadOnlyList<string> GetPaths()
    {
        try
        {
            if (!File.Exists(_path))
                return Array.Empty<string>();
            var model = JsonSerializer.Deserialize<FileModel>(File.ReadAllText(_path));
            var list = model?.Paths ?? new List<string>();
            // The first occurrence of a path wins, so later duplicates in the file are dropped
            // from the result.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unique = new List<string>();
            foreach (var p in list)
            {
                if (string.IsNullOrWhiteSpace(p)) continue;
                var norm = ProcessPathHelper.NormalizePath(p);
                if (set.Add(norm))
                    unique.Add(p.Trim());
            }
            return unique;
        }
        catch
        {
            // A missing or unreadable file yields an empty list, so a following Touch or
            // RemovePath writes back only what it built from that empty list.
            return Array.Empty<string>();
        }
    }

    public void Touch(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return;
        if (ProcessPathHelper.IsSameExecutableAsCurrentProcess(exePath)) return;
        var norm = ProcessPathHelper.NormalizePath(exePath);
        if (string.IsNullOrEmpty(norm)) return;

        var list = GetPaths().ToList();
        // Removing the old entry before inserting moves an existing path to the front instead of
        // duplicating it.
        list.RemoveAll(p => string.Equals(ProcessPathHelper.NormalizePath(p), norm, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, exePath.Trim());
        // With 20 entries, touching a new path gives 21 and drops the oldest; touching one already
        // present keeps the count at 20.
        while (list.Count > MaxEntries)
            list.RemoveAt(list.Count - 1);
        SaveList(list);
    }

    /// <summary>Entfernt einen bestehenden Verweis, z. B. wenn die Zieldatei gelöscht wurde.</summary>
    public void RemovePath(string exePath)
    {
         if (string.IsNullOrWhiteSpace(exePath))
            return;

        var norm = ProcessPathHelper.NormalizePath(exePath);
        var list = GetPaths().ToList();
        list.RemoveAll(p => string.Equals(ProcessPathHelper.NormalizePath(p), norm, StringComparison.OrdinalIgnoreCase));
        SaveList(list);
    }

    private void SaveList(List<string> list)
    {
        var model = new FileModel { Paths = list };
        var json = JsonSerializer.Serialize(model, JsonOptions);
        // Write errors are not caught and reach the caller.
        File.WriteAllText(_path, json);
    }
}
