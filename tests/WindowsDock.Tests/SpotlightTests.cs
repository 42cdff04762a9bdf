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
        Assert.False(catalog.IsReady);
        Assert.Empty(catalog.Snapshot());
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

    [Fact]
    public void ScoreNameMatch_ranks_exact_over_prefix_over_word_start_over_substring()
    {
        Assert.Equal(1000, SpotlightSearchService.ScoreNameMatch("Notepad", "NOTEPAD"));
        Assert.Equal(800, SpotlightSearchService.ScoreNameMatch("Notepad", "note"));
        Assert.Equal(600, SpotlightSearchService.ScoreNameMatch("My Notes", "note"));
        Assert.Equal(400, SpotlightSearchService.ScoreNameMatch("Keynote", "note"));
        Assert.Equal(0, SpotlightSearchService.ScoreNameMatch("Paint", "note"));
    }

    [Fact]
    public void Search_orders_equal_scores_app_file_folder_then_by_title()
    {
        static SpotlightIndexEntry Entry(SpotlightIndexedKind kind, string title)
            => new() { Kind = kind, Title = title, FullPath = "/x/" + title };
        var catalog = new[]
        {
            Entry(SpotlightIndexedKind.Folder, "xa"),
            Entry(SpotlightIndexedKind.File, "xb"),
            Entry(SpotlightIndexedKind.App, "Xd"),
            Entry(SpotlightIndexedKind.App, "xc"),
            Entry(SpotlightIndexedKind.Folder, "x")
        };

        var rows = SpotlightSearchService.Search("x", catalog);

        Assert.Equal(new[] { "x", "xc", "Xd", "xb", "xa" }, rows.Skip(1).Select(r => r.Title));
    }

    [Fact]
    public void Search_caps_catalog_rows_at_100_beneath_the_web_and_calculator_rows()
    {
        var catalog = Enumerable.Range(0, 150)
            .Select(i => new SpotlightIndexEntry { Kind = SpotlightIndexedKind.File, Title = $"1 file {i}", FullPath = $"/f{i}" })
            .ToList();

        var rows = SpotlightSearchService.Search("1", catalog);

        Assert.Equal(102, rows.Count);
        Assert.Equal(SpotlightResultKind.Google, rows[0].Kind);
        Assert.Equal(SpotlightResultKind.Calculator, rows[1].Kind);
        Assert.All(rows.Skip(2), r => Assert.Equal(SpotlightResultKind.File, r.Kind));
    }

    [Fact]
    public void A_catalog_row_whose_target_is_gone_passes_the_launch_failure_to_the_window()
    {
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Gone.lnk");
        var catalog = new[] { new SpotlightIndexEntry { Kind = SpotlightIndexedKind.App, Title = "Gone", FullPath = missing } };

        var row = SpotlightSearchService.Search("Gone", catalog)[1];

        Assert.ThrowsAny<Exception>(row.Launch);
    }

    [Fact]
    public void Search_with_an_empty_query_gives_no_rows()
    {
        var catalog = new[] { new SpotlightIndexEntry { Kind = SpotlightIndexedKind.App, Title = "App", FullPath = "/app" } };

        Assert.Empty(SpotlightSearchService.Search("   ", catalog));
    }

    [Theory]
    [InlineData("2+3*4", 14)]
    [InlineData("8-2-1", 5)]
    [InlineData("8/4/2", 1)]
    [InlineData("-2*3", -6)]
    [InlineData("(2+3)*4", 20)]
    public void Math_follows_precedence_associativity_unary_minus_and_parentheses(string input, double expected)
    {
        Assert.True(SpotlightMath.TryEvaluate(input, out var value));
        Assert.Equal(expected, value);
    }

    [Theory]
    [InlineData("2+x")]
    [InlineData("1.2.3")]
    [InlineData("(1+2")]
    [InlineData("2 3")]
    [InlineData("2+")]
    public void Math_refuses_what_is_no_expression(string input)
    {
        Assert.False(SpotlightMath.TryEvaluate(input, out _));
    }

    [Fact]
    public void Catalog_skips_dot_and_tool_folders()
    {
        using var home = new TempHome();
        foreach (var skipped in new[] { ".git", ".hidden", "node_modules", "bin", "obj", "__pycache__", "Package Cache" })
            home.File($"Documents/{skipped}/inside.txt");
        home.File("Documents/kept/found.txt");

        Assert.Equal(new[] { "kept", "found.txt" }, BuildCatalog().Select(e => e.Title));
    }

    [Fact]
    public void Catalog_lists_folders_13_levels_deep_and_no_deeper()
    {
        using var home = new TempHome();
        home.File("Documents/" + string.Join("/", Enumerable.Range(1, 14).Select(i => $"level{i}")) + "/deep.txt");

        var titles = BuildCatalog().Select(e => e.Title).ToList();

        Assert.Contains("level13", titles);
        Assert.DoesNotContain("level14", titles);
        Assert.DoesNotContain("deep.txt", titles);
    }

    [Fact]
    public void Catalog_is_ready_only_after_the_build_with_desktop_shortcuts_as_apps()
    {
        using var home = new TempHome();
        var shortcut = home.File("Desktop/Editor.lnk");

        Assert.Equal(
            new[] { (SpotlightIndexedKind.App, "Editor", shortcut), (SpotlightIndexedKind.File, "Editor.lnk", shortcut) },
            BuildCatalog().Select(e => (e.Kind, e.Title, e.FullPath)));
    }
}
