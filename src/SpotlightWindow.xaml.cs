/*
 * Implements a search popup. Typing in the query box restarts a 90 ms debounce timer. When the
 * timer fires, the catalog snapshot and the query go through the search service, and the results
 * replace the list contents. Keyboard handling moves focus between the query box and the list.
 * Enter or a double-click launches the selected row. Escape hides the window rather than closing
 * it, so ShowAndFocus can show it again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WindowsDock.Models;
using WindowsDock.Services;

namespace WindowsDock;

internal partial class SpotlightWindow : Window
{
    private readonly SpotlightCatalogService _catalog;
    private readonly DispatcherTimer _debounce;
    private readonly ObservableCollection<SpotlightResultRow> _items = new();
    /// <summary>
    /// Holds the latest search results; the bound collection is refilled from it item by item.
    /// </summary>
    private readonly List<SpotlightResultRow> _backing = new();

    public SpotlightWindow(SpotlightCatalogService catalog)
    {
        _catalog = catalog;
        InitializeComponent();
        ResultsList.ItemsSource = _items;
        // One-shot debounce: the tick handler stops the timer before searching, so each burst of
        // typing yields one search 90 ms after the last keystroke.
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
        _debounce.Tick += (_, _) =>
        {
            _debounce.Stop();
            RunSearch();
        };
    }

    public void ShowAndFocus()
    {
        UpdateStatus();
        RunSearch();
        Show();
        Activate();
        QueryBox.Focus();
        QueryBox.SelectAll();
    }

    private void UpdateStatus() => StatusText.Text = _catalog.IsReady ? "" : "Index wird geladen… (Google & Rechner sind schon nutzbar)";

    private void QueryBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Stopping before starting resets the interval, so a search runs only once typing pauses
        // for 90 ms.
        _debounce.Stop();
        _debounce.Start();
    }

    private void RunSearch()
    {
        UpdateStatus();
        // Searching a snapshot keeps one search consistent even while the catalog is still
        // loading.
        var snap = _catalog.Snapshot();
        string q = QueryBox.Text ?? string.Empty;
        _backing.Clear();
        _backing.AddRange(SpotlightSearchService.Search(q, snap));
        _items.Clear();
        foreach (var r in _backing)
            _items.Add(r);
        // Preselects the first row so Enter launches the top hit; -1 clears the selection on an
        // empty result.
        ResultsList.SelectedIndex = _items.Count > 0 ? 0 : -1;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Hide();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            if (_items.Count > 0 && ResultsList.SelectedIndex < 0)
                ResultsList.SelectedIndex = 0;
            ActivateSelected();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Down && QueryBox.IsKeyboardFocusWithin && _items.Count > 0)
        {
            // Moves focus onto the selected item's container so further arrow keys navigate the
            // list; if no container exists yet, focus stays on the list itself.
            ResultsList.SelectedIndex = ResultsList.SelectedIndex < 0 ? 0 : ResultsList.SelectedIndex;
            ResultsList.Focus();
            if (ResultsList.ItemContainerGenerator.ContainerFromIndex(ResultsList.SelectedIndex) is ListBoxItem lb)
                lb.Focus();
            e.Handled = true;
            return;
        }

        // Up from the first row, or with nothing selected, returns focus to the query box with the
        // caret at the end.
        if (e.Key == Key.Up && ResultsList.IsKeyboardFocusWithin && ResultsList.SelectedIndex <= 0)
        {
            QueryBox.Focus();
            QueryBox.CaretIndex = QueryBox.Text.Length;
            e.Handled = true;
        }
    }

    private void ResultsList_OnMouseDoubleClick(object sender, MouseButtonEventArgs e) => ActivateSelected();

    private void ResultsList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var sv = FindChildScrollViewer(ResultsList);
        if (sv is null)
            return;

        e.Handled = true;
        const double notch = 120.0;
        const double linesOfListItemsPerNotch = 20;
        // One wheel notch (Delta 120) scrolls 20 offset units, and a positive Delta scrolls up:
        // offset 50 with Delta 240 gives target 10, clamped to 0..ScrollableHeight.
        double delta = e.Delta / notch * linesOfListItemsPerNotch;
        double target = sv.VerticalOffset - delta;
        target = Math.Clamp(target, 0, Math.Max(0, sv.ScrollableHeight));
        sv.ScrollToVerticalOffset(target);
    }

    private static ScrollViewer? FindChildScrollViewer(DependencyObject root)
    {
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is ScrollViewer sv)
                return sv;

            var deep = FindChildScrollViewer(child);
            if (deep is not null)
                return deep;
        }

        return null;
    }

    private void ActivateSelected()
    {
        if (ResultsList.SelectedItem is not SpotlightResultRow row)
            return;

        // If Launch throws, the window stays open; after a successful launch it hides only for the
        // listed kinds, so other rows keep it open.
        try
        {
            row.Launch();
        }
        catch
        {
            return;
        }

        if (row.Kind is SpotlightResultKind.App or SpotlightResultKind.File or SpotlightResultKind.Google or SpotlightResultKind.WebSearch or SpotlightResultKind.Url)
            Hide();
    }
}
