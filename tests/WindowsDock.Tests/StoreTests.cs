using System.IO;
using WindowsDock.Models;
using WindowsDock.Services;

namespace WindowsDock.Tests;

public class StoreTests
{
    [Fact]
    public void Recent_apps_are_kept_newest_first()
    {
        using var home = new TempHome();
        var first = home.File("apps/first.exe");
        var second = home.File("apps/second.exe");

        var store = new RecentAppsStore();
        store.Touch(first);
        store.Touch(second);

        Assert.Equal(new[] { second, first }, new RecentAppsStore().GetPaths());
    }

    [Fact]
    public void Settings_survive_a_save_and_a_new_load()
    {
        using var home = new TempHome();
        var settings = new AppSettings { DockModeActive = true, HideStatusDock = true };
        settings.Pins.Add(new PinEntry { TargetPath = @"C:\Tools\tool.exe", Arguments = "-x", DisplayName = "Tool" });

        new SettingsStore().Save(settings);
        var loaded = new SettingsStore().Load();

        Assert.True(loaded.DockModeActive);
        Assert.True(loaded.HideStatusDock);
        Assert.False(loaded.StartWithWindows);
        var pin = Assert.Single(loaded.Pins);
        Assert.Equal((@"C:\Tools\tool.exe", "-x", "Tool"), (pin.TargetPath, pin.Arguments, pin.DisplayName));
    }

    [Fact]
    public void Recent_apps_keep_one_entry_per_path_whatever_its_spelling()
    {
        using var home = new TempHome();
        var app = home.File("apps/App.exe");
        var other = home.File("apps/other.exe");

        var store = new RecentAppsStore();
        store.Touch(app);
        store.Touch(other);
        var respelled = Path.Combine(home.Root, "apps", "sub", "..", "APP.EXE");
        store.Touch(respelled);

        Assert.Equal(new[] { respelled, other }, store.GetPaths());
    }

    [Fact]
    public void Recent_apps_keep_the_20_newest()
    {
        using var home = new TempHome();
        var store = new RecentAppsStore();
        var paths = Enumerable.Range(0, 21).Select(i => home.File($"apps/app{i}.exe")).ToList();
        foreach (var p in paths)
            store.Touch(p);

        var kept = store.GetPaths();

        Assert.Equal(20, kept.Count);
        Assert.Equal(paths[20], kept[0]);
        Assert.DoesNotContain(paths[0], kept);
    }

    [Fact]
    public void Recent_apps_RemovePath_drops_the_entry_in_any_spelling()
    {
        using var home = new TempHome();
        var app = home.File("apps/app.exe");
        var other = home.File("apps/other.exe");
        var store = new RecentAppsStore();
        store.Touch(app);
        store.Touch(other);

        store.RemovePath(app.ToUpperInvariant());

        Assert.Equal(new[] { other }, store.GetPaths());
    }

    [Fact]
    public void Recent_apps_read_a_corrupt_file_as_an_empty_list()
    {
        using var home = new TempHome();
        var store = new RecentAppsStore();
        File.WriteAllText(Path.Combine(home.AppData, "recent-apps.json"), "{ not json");

        Assert.Empty(store.GetPaths());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void Settings_load_defaults_from_a_missing_or_corrupt_file(string? content)
    {
        using var home = new TempHome();
        var store = new SettingsStore();
        if (content != null)
            File.WriteAllText(Path.Combine(home.AppData, "settings.json"), content);

        var settings = store.Load();

        Assert.False(settings.DockModeActive || settings.StartWithWindows || settings.HideStatusDock);
        Assert.NotNull(settings.Pins);
        Assert.Empty(settings.Pins);
    }
}
