/*
 * Plain data types shared by the dock and its search window: user settings with pinned entries,
 * one dock button, search index entries, result rows, and the enums that classify them.
 */
namespace WindowsDock.Models;

public sealed class AppSettings
{
    public bool DockModeActive { get; set; }
    public bool StartWithWindows { get; set; }
    public bool HideStatusDock { get; set; }
    /// <summary>
    /// Starts as an empty list, so a newly created instance never holds null here.
    /// </summary>
    public List<PinEntry> Pins { get; set; } = [];
}

public sealed class DockItem
{
    public string Title { get; init; } = "";
    public string ImagePath { get; init; }
    public string GroupKey { get; init; } = "";
    public bool IsPinned { get; init; }
    public DockSection Section { get; init; }
    public PinEntry Pin { get; init; }
    public nint RepresentativeHwnd { get; init; }

    /// <summary>
    /// An item counts as running only when it carries a nonzero window handle.
    /// </summary>
    public bool IsRunning => RepresentativeHwnd != IntPtr.Zero;

    public DockToolKind ToolKind { get; init; }
}

public sealed class PinEntry
{
    public string TargetPath { get; set; } = "";
    public string Arguments { get; set; }
    public string DisplayName { get; set; }
    public string AppUserModelId { get; set; }
}

public sealed class SpotlightIndexEntry
{
    public required SpotlightIndexedKind Kind { get; init; }
    public required string Title { get; init; }
    public required string FullPath { get; init; }
}

public sealed class SpotlightResultRow
{
    public required SpotlightResultKind Kind { get; init; }
    public required string Title { get; init; }
    public string Subtitle { get; init; } = "";
    public int MatchScore { get; init; }
    /// <summary>
    /// Run when the row is chosen; each row brings its own action, so the result kind alone decides
    /// nothing.
    /// </summary>
    public required Action Launch { get; init; }
}

public enum SpotlightIndexedKind
{
    App,
    File,
    Folder
}

public enum SpotlightResultKind
{
    App,
    File,
    Folder,
    Google,
    Calculator,
    WebSearch,
    Url
}

public enum DockSection
{
    Tool,
    Pinned,
    Recent,
    Running
}

public enum DockToolKind
{
    None,
    Spotlight
}
