/*
 * Builds a search index of application shortcuts, folders and files on a worker thread, and
 * publishes it as one immutable array. Start menu and desktop shortcuts are resolved to
 * executables first. The user's standard folders are then walked depth-first under one shared
 * entry budget, and duplicate application targets are dropped. Snapshot returns an empty array
 * until a build finishes. IsReady turns true when the build ends, whether it succeeded or threw.
 */
using System.Collections.Immutable;
using System.IO;
using WindowsDock.Models;

namespace WindowsDock.Services;

/// <summary>
/// Pełny indeks do wyszukiwarki: aplikacje (.lnk), potem foldery i pliki w katalogach użytkownika.
/// </summary>
internal sealed class SpotlightCatalogService
{
    private readonly object _gate = new();
    private ImmutableArray<SpotlightIndexEntry> _entries = ImmutableArray<SpotlightIndexEntry>.Empty;
    /// <summary>
    /// Volatile, so IsReady can be read without the lock and still see the value the worker set.
    /// </summary>
    private volatile bool _ready;

    public bool IsReady => _ready;

    public ImmutableArray<SpotlightIndexEntry> Snapshot()
    {
        lock (_gate)
        {
            return _entries;
        }
    }

    public void StartBuildInBackground()
    {
        _ = Task.Run(() =>
        {
            try
            {
                var next = Build();
                lock (_gate)
                {
                    _entries = next;
                    _ready = true;
                }
            }
            catch
            {
                // A failed build still marks the catalog ready and keeps the previous entries,
                // which are empty on the first run.
                lock (_gate)
                {
                    _ready = true;
                }
            }
        });
    }

    private static ImmutableArray<SpotlightIndexEntry> Build()
    {
        var list = new List<SpotlightIndexEntry>(16384);

        /* Najpierw aplikacje (menu Start, Public i pulpity) */
        AddLnkTree(Environment.GetFolderPath(Environment.SpecialFolder.Programs), list);
        AddLnkTree(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), list);
        AddLnkTree(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), list);
        AddLnkTree(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), list);

        // Caps folders and files together, across all six roots, at 45000 entries; the shortcuts
        // added above do not count. If the desktop and documents use up all 45000, the remaining
        // roots are skipped by the check below.
        int budget = 45000;
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
            Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
        };

        foreach (var root in roots)
        {
            if (budget <= 0)
                break;
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                continue;
            try
            {
                // With the root at depth 0 and maxDepth 12, thirteen levels are walked; an
                // exception from one root drops only the rest of that root.
                ScanUserTree(root, list, ref budget, depth: 0, maxDepth: 12);
            }
            catch
            {
                /* skip */
            }
        }

        // The desktop is read both for shortcuts and as a user folder, so its shortcut files also
        // appear as File entries; the deduplication only touches App entries.
        return DeduplicateApps(list);
    }

    /// <summary>Jeden wpis na unikalny plik aplikacji (zostaje pierwszy wpis).</summary>
    private static ImmutableArray<SpotlightIndexEntry> DeduplicateApps(List<SpotlightIndexEntry> list)
    {
        // The list keeps Build's order, so a program linked from both the Start menu and the
        // desktop keeps its Start menu title; file and folder entries pass through untouched.
        var seenFull = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var buf = new List<SpotlightIndexEntry>(list.Count);
        foreach (var e in list)
        {
            if (e.Kind == SpotlightIndexedKind.App)
            {
                var key = ProcessPathHelper.NormalizePath(e.FullPath);
                if (!seenFull.Add(key))
                    continue;
            }

            buf.Add(e);
        }

        return buf.ToImmutableArray();
    }

    private static void AddLnkTree(string root, List<SpotlightIndexEntry> list)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            return;

        try
        {
            // The enumeration is lazy, so an access error deeper in the tree is raised from this
            // loop; the outer catch then ends the whole tree but keeps the shortcuts already
            // added.
            foreach (var shortcutPath in Directory.EnumerateFiles(root, "*.lnk", SearchOption.AllDirectories))
            {
                try
                {
                    if (!File.Exists(shortcutPath))
                        continue;

                    var exe = ShellShortcut.ResolveToExecutable(shortcutPath);
                    if (string.IsNullOrWhiteSpace(exe))
                        continue;
                    if (ProcessPathHelper.IsSameExecutableAsCurrentProcess(exe))
                        continue;

                    // The title is the shortcut's file name, so "Paint.lnk" is listed as "Paint",
                    // with the resolved executable as its path.
                    var title = Path.GetFileNameWithoutExtension(shortcutPath);
                    if (string.IsNullOrWhiteSpace(title))
                        continue;

                    list.Add(new SpotlightIndexEntry
                    {
                        Kind = SpotlightIndexedKind.App,
                        Title = title,
                        FullPath = exe
                    });
                }
                catch
                {
                    /* plik może być zablokowany */
                }
            }
        }
        catch
        {
            /* skip */
        }
    }

    private static bool ShouldSkipDirectory(string name)
    {
        if (name.Length == 0)
            return true;
        if (name[0] == '.')
            return true;
        return name.Equals("node_modules", StringComparison.OrdinalIgnoreCase)
               || name.Equals(".git", StringComparison.OrdinalIgnoreCase)
               || name.Equals("obj", StringComparison.OrdinalIgnoreCase)
               || name.Equals("bin", StringComparison.OrdinalIgnoreCase)
               || name.Equals(".vs", StringComparison.OrdinalIgnoreCase)
               || name.Equals("__pycache__", StringComparison.OrdinalIgnoreCase)
               || name.Equals("Package Cache", StringComparison.OrdinalIgnoreCase);
    }

    private static void ScanUserTree(
        string path,
        List<SpotlightIndexEntry> list,
        ref int budget,
        int depth,
        int maxDepth)
    {
        // Each subfolder is recorded and descended into before its next sibling. A folder's own
        // files are listed only after all its subfolders, so a deep tree can use up the budget
        // before the root's files are reached. The starting folder itself is never added.
        if (budget <= 0 || depth > maxDepth)
            return;

        string[] dirs;
        try
        {
            // If the subfolders cannot be listed, the files of this folder are skipped as well.
            dirs = Directory.GetDirectories(path);
        }
        catch
        {
            return;
        }

        foreach (var dir in dirs)
        {
            if (budget <= 0)
                return;
            var name = Path.GetFileName(dir);
            if (ShouldSkipDirectory(name))
                continue;

            list.Add(new SpotlightIndexEntry
            {
                Kind = SpotlightIndexedKind.Folder,
                Title = name,
                FullPath = dir
            });
            // Every recorded folder or file costs one unit; once the budget reaches zero, this
            // loop stops and every caller returns through its own budget check.
            budget--;

            ScanUserTree(dir, list, ref budget, depth + 1, maxDepth);
        }

        try
        {
            foreach (var file in Directory.EnumerateFiles(path))
            {
                if (budget <= 0)
                    return;
                var fn = Path.GetFileName(file);
                if (string.IsNullOrEmpty(fn))
                    continue;
                list.Add(new SpotlightIndexEntry
                {
                    Kind = SpotlightIndexedKind.File,
                    Title = fn,
                    FullPath = file
                });
                budget--;
            }
        }
        catch
        {
            /* ignore */
        }
    }
}
