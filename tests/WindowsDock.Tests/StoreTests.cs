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
}
