using System.Collections.Immutable;
using System.IO;
using WindowsDock.Models;
using WindowsDock.Services;

namespace WindowsDock.Tests;

public class SpotlightTests
{
    private static ImmutableArray<SpotlightIndexEntry> BuildCatalog()
    {
        var catalog = new SpotlightCatalogService();
        catalog.StartBuildInBackground();
        Assert.True(SpinWait.SpinUntil(() => catalog.IsReady, TimeSpan.FromSeconds(30)));
        return catalog.Snapshot();
    }

    [Fact]
    public void Search_finds_the_files_and_folders_of_the_built_catalog()
    {
        using var home = new TempHome();
        var report = home.File("Documents/Reports/report-2026.txt");
        home.File("Desktop/notes.txt");

        var rows = SpotlightSearchService.Search("report", BuildCatalog());

        Assert.Equal(
            new[] { "Mit Google suchen", "report-2026.txt", "Reports" },
            rows.Select(r => r.Title));
        Assert.Equal(
            new[] { SpotlightResultKind.Google, SpotlightResultKind.File, SpotlightResultKind.Folder },
            rows.Select(r => r.Kind));
        Assert.Equal(report, rows[1].Subtitle);
    }

    [Fact]
    public void Search_adds_the_calculator_row_beneath_the_web_row()
    {
        var rows = SpotlightSearchService.Search(" 6/3 ", []);

        Assert.Equal(2, rows.Count);
        Assert.Equal(SpotlightResultKind.Calculator, rows[1].Kind);
        Assert.Equal("2", rows[1].Title);
        Assert.Equal("6/3 =", rows[1].Subtitle);
    }
}
