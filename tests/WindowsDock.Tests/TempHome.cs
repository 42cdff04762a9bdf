using System.IO;

// The tests point HOME and XDG_CONFIG_HOME at temporary folders, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsDock.Tests;

/// <summary>
/// A temporary home folder for one test: the user folders (Desktop, Documents) and ApplicationData
/// (XDG_CONFIG_HOME) resolve under it until it is disposed.
/// </summary>
internal sealed class TempHome : IDisposable
{
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public string Root { get; } = Directory.CreateTempSubdirectory("dock-home-").FullName;

    /// <summary>The program's own data folder, where settings.json and recent-apps.json live.</summary>
    public string AppData => Path.Combine(Root, ".config", "WindowsDock");

    public TempHome()
    {
        // GetFolderPath answers an empty string for a folder that doesn't exist yet.
        Directory.CreateDirectory(Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
    }

    /// <summary>Creates a file (and its folders) under the home folder and returns its full path.</summary>
    public string File(string relativePath)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, "x");
        return path;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        Directory.Delete(Root, recursive: true);
    }
}
