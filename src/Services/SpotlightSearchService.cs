/*
 * Turns a typed query into ordered result rows for the search window. A non-empty query always
 * yields a Google search row first, plus a calculator row when it is a valid arithmetic
 * expression. Catalog entries whose titles contain the query are then scored, sorted and appended,
 * at most 100 of them. Each row carries its own launch action, built here from the entry or the
 * URL.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using WindowsDock.Models;

namespace WindowsDock.Services;

internal static class SpotlightSearchService
{
    private const int MaxResults = 100;

    /// <summary>
    /// Case-insensitive tiers: exact title 1000, title prefix 800, match right after a space,
    /// hyphen, underscore or opening bracket 600, any other inner match 400, no match 0. For
    /// "code": "Code" 1000, "Codec" 800, "Visual Studio Code" 600, "Unicode" 400.
    /// </summary>
    public static int ScoreNameMatch(string title, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return 0;
        if (title.Length == 0)
            return 0;

        if (title.Equals(query, StringComparison.OrdinalIgnoreCase))
            return 1000;

        if (title.StartsWith(query, StringComparison.OrdinalIgnoreCase))
            return 800;

        int idx = title.IndexOf(query, StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
            return 0;

        if (idx == 0)
            return 600;

        var prev = title[idx - 1];
        if (prev is ' ' or '-' or '_' or '(' or '[')
            return 600;

        return 400;
    }

    private static int KindTieRank(SpotlightIndexedKind k) => k switch
    {
        SpotlightIndexedKind.App => 0,
        SpotlightIndexedKind.File => 1,
        SpotlightIndexedKind.Folder => 2,
        _ => 9
    };

    private static SpotlightResultKind ToResultKind(SpotlightIndexedKind k) => k switch
    {
        SpotlightIndexedKind.App => SpotlightResultKind.App,
        SpotlightIndexedKind.File => SpotlightResultKind.File,
        SpotlightIndexedKind.Folder => SpotlightResultKind.Folder,
        _ => SpotlightResultKind.File
    };

    public static List<SpotlightResultRow> Search(string rawQuery, IReadOnlyList<SpotlightIndexEntry> catalog)
    {
        var q = rawQuery.Trim();
        var rows = new List<SpotlightResultRow>();

        if (q.Length > 0)
        {
            // The query is percent-encoded, so spaces, ampersands and other reserved characters
            // stay inside the q parameter.
            var url = "https://www.google.com/search?q=" + Uri.EscapeDataString(q);
            // The fixed scores on this row and the calculator row are never used in the sort
            // below; both stay on top only because they are added before the catalog matches.
            rows.Add(new SpotlightResultRow
            {
                Kind = SpotlightResultKind.Google,
                Title = "Mit Google suchen",
                Subtitle = q,
                MatchScore = int.MaxValue,
                Launch = () => OpenUrl(url)
            });

            if (SpotlightMath.TryEvaluate(q, out var num))
            {
                // Values within 1e-9 of a whole number are shown rounded, so 6/3 shows "2". 10/4
                // shows 2.5 with the current culture's decimal separator. Infinity and NaN fail
                // double.IsFinite and take the second branch.
                var label = double.IsFinite(num) && Math.Abs(num - Math.Round(num)) < 1e-9
                    ? Math.Round(num).ToString()
                    : num.ToString(CultureInfo.CurrentCulture);
                rows.Add(new SpotlightResultRow
                {
                    Kind = SpotlightResultKind.Calculator,
                    Title = label,
                    Subtitle = q + " =",
                    MatchScore = int.MaxValue - 1,
                    Launch = () => { }
                });
            }
        }

        // An empty query returns no rows at all; an empty catalog still returns the Google and
        // calculator rows.
        if (catalog.Count == 0 || q.Length == 0)
            return rows;

        var ranked = new List<(SpotlightIndexEntry E, int Score)>();
        foreach (var e in catalog)
        {
            var sc = ScoreNameMatch(e.Title, q);
            if (sc > 0)
                ranked.Add((e, sc));
        }

        // Ties on score put apps before files before folders, then order by title without regard
        // to case.
        ranked.Sort((a, b) =>
        {
            var order = b.Score.CompareTo(a.Score);
            if (order != 0)
                return order;
            order = KindTieRank(a.E.Kind).CompareTo(KindTieRank(b.E.Kind));
            if (order != 0)
                return order;
            return string.Compare(a.E.Title, b.E.Title, StringComparison.OrdinalIgnoreCase);
        });

        // The whole catalog is scored on every call, and only the top 100 matches become rows.
        var take = Math.Min(MaxResults, ranked.Count);
        for (var i = 0; i < take; i++)
        {
            var (e, sc) = ranked[i];
            rows.Add(MakeRow(e, sc));
        }

        return rows;
    }

    private static SpotlightResultRow MakeRow(SpotlightIndexEntry e, int score)
    {
        return new SpotlightResultRow
        {
            Kind = ToResultKind(e.Kind),
            Title = e.Title,
            Subtitle = e.FullPath,
            MatchScore = score,
            Launch = () => LaunchEntry(e)
        };
    }

    /// <summary>Failures go up to the Spotlight window, which stays open on them.</summary>
    private static void LaunchEntry(SpotlightIndexEntry e)
    {
        switch (e.Kind)
        {
            case SpotlightIndexedKind.App:
                Process.Start(new ProcessStartInfo(e.FullPath) { UseShellExecute = true });
                break;
            case SpotlightIndexedKind.File:
                Process.Start(new ProcessStartInfo(e.FullPath) { UseShellExecute = true });
                break;
            case SpotlightIndexedKind.Folder:
                // Folders go to explorer.exe as one quoted argument, so spaces and commas stay in the path.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + e.FullPath + "\"",
                    UseShellExecute = true
                });
                break;
        }
    }

    /// <summary>
    /// Unlike catalog launches, a failure to open the URL is swallowed here instead of being passed
    /// to the caller.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            /* ignore */
        }
    }
}
