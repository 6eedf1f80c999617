/*
 * Attached behaviour for a GridSplitter inside a Grid. Turning IsEnabled on subscribes to the
 * splitter's Loaded and preview left-button events. Once the splitter is loaded, a handler on the
 * parent grid's LayoutUpdated keeps the row above between MinPreviousHeight and a maximum that
 * leaves MinNextHeight for the row below. The handler is stored in a private attached property so
 * it can be replaced on reload and removed on disable. Two quick clicks reset the row above to
 * DefaultPreviousHeight, and the click-timing state is static, so every splitter shares it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JALLETO.App.Behaviors;

/// <summary>
/// Keeps the Grid row above a GridSplitter within its minimum heights and restores
/// its default height on double-click.
/// </summary>
public static class ResizablePanelSplitter
{
    /// <summary>
    /// Lowest height the row above the splitter is clamped to; 100 when unset.
    /// </summary>
    public static readonly DependencyProperty MinPreviousHeightProperty =
        DependencyProperty.RegisterAttached(
            "MinPreviousHeight",
            typeof(double),
            typeof(ResizablePanelSplitter),
            new PropertyMetadata(100.0));

    public static readonly DependencyProperty MinNextHeightProperty =
        DependencyProperty.RegisterAttached(
            "MinNextHeight",
            typeof(double),
            typeof(ResizablePanelSplitter),
            new PropertyMetadata(150.0));

    /// <summary>
    /// NaN by default, which makes a double-click do nothing; any other value becomes the fixed
    /// height of the row above.
    /// </summary>
    public static readonly DependencyProperty DefaultPreviousHeightProperty =
        DependencyProperty.RegisterAttached(
            "DefaultPreviousHeight",
            typeof(double),
            typeof(ResizablePanelSplitter),
            new PropertyMetadata(double.NaN));

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(ResizablePanelSplitter),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Holds the LayoutUpdated delegate created for this splitter, so that exact instance can later
    /// be unsubscribed from the grid.
    /// </summary>
    private static readonly DependencyProperty LayoutHandlerProperty =
        DependencyProperty.RegisterAttached(
            "LayoutHandler",
            typeof(EventHandler),
            typeof(ResizablePanelSplitter),
            new PropertyMetadata(null));

    /// <summary>
    /// Time and splitter of the last single click; both are reset after a double-click, so a third
    /// quick click starts a new pair.
    /// </summary>
    private static DateTime _lastClickTimeUtc = DateTime.MinValue;
    private static readonly TimeSpan DoubleClickWindow = TimeSpan.FromMilliseconds(450);

    private static GridSplitter? _lastClickedSplitter;

    public static double GetMinPreviousHeight(DependencyObject d) => (double)d.GetValue(MinPreviousHeightProperty);

    public static void SetMinPreviousHeight(DependencyObject d, double value) => d.SetValue(MinPreviousHeightProperty, value);

    public static double GetMinNextHeight(DependencyObject d) => (double)d.GetValue(MinNextHeightProperty);

    public static void SetMinNextHeight(DependencyObject d, double value) => d.SetValue(MinNextHeightProperty, value);

    public static double GetDefaultPreviousHeight(DependencyObject d) => (double)d.GetValue(DefaultPreviousHeightProperty);

    public static void SetDefaultPreviousHeight(DependencyObject d, double value) => d.SetValue(DefaultPreviousHeightProperty, value);

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only GridSplitter targets are wired; on any other element the property is stored but has
        // no effect.
        if (d is not GridSplitter splitter)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            splitter.Loaded += OnSplitterLoaded;
            splitter.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            // Enabled again after loading: Loaded won't fire, so the clamp is hooked here.
            if (splitter.IsLoaded)
            {
                OnSplitterLoaded(splitter, new RoutedEventArgs());
            }
        }
        else
        {
            splitter.Loaded -= OnSplitterLoaded;
            splitter.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
            // Disabling also unhooks the stored clamp from the grid.
            if (splitter.GetValue(LayoutHandlerProperty) is EventHandler old && splitter.Parent is Grid grid)
            {
                grid.LayoutUpdated -= old;
            }
            splitter.ClearValue(LayoutHandlerProperty);
        }
    }

    private static void OnSplitterLoaded(object sender, RoutedEventArgs e)
    {
        GridSplitter splitter = (GridSplitter)sender;
        if (splitter.Parent is not Grid grid)
        {
            return;
        }

        // Loaded can fire more than once, for example after an unload and reload, so the previous
        // handler is removed first to keep clamps from stacking.
        if (splitter.GetValue(LayoutHandlerProperty) is EventHandler old)
        {
            grid.LayoutUpdated -= old;
        }

        // The lambda captures this splitter and its grid, so each subscription clamps its own
        // rows.
        EventHandler handler = (_, _) => ClampPreviousRow(splitter, grid);
        splitter.SetValue(LayoutHandlerProperty, handler);
        grid.LayoutUpdated += handler;
    }

    private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not GridSplitter splitter)
        {
            return;
        }

        DateTime now = DateTime.UtcNow;
        // A double-click needs the same splitter as the previous click and a gap of at most 450
        // ms. The event is not marked handled, so the splitter still starts its drag.
        bool isDoubleClick = ReferenceEquals(_lastClickedSplitter, splitter) && now - _lastClickTimeUtc <= DoubleClickWindow;
        _lastClickedSplitter = isDoubleClick ? null : splitter;
        _lastClickTimeUtc = isDoubleClick ? DateTime.MinValue : now;

        if (!isDoubleClick)
        {
            return;
        }

        if (splitter.Parent is not Grid grid)
        {
            return;
        }

        if (!TryGetRows(splitter, grid, out RowDefinition previousRow, out _))
        {
            return;
        }

        double defaultHeight = GetDefaultPreviousHeight(splitter);
        if (!double.IsNaN(defaultHeight))
        {
            previousRow.Height = new GridLength(defaultHeight);
        }
    }

    private static void ClampPreviousRow(GridSplitter splitter, Grid grid)
    {
        // Before the grid is measured its height is zero, and clamping against that would force
        // the row to its minimum.
        if (grid.ActualHeight <= 0)
        {
            return;
        }

        if (!TryGetRows(splitter, grid, out RowDefinition previousRow, out int nextRowIndex))
        {
            return;
        }

        double minPrev = GetMinPreviousHeight(splitter);
        double minNext = GetMinNextHeight(splitter);
        int splitterRow = Grid.GetRow(splitter);

        // Sums every row except the ones above and below the splitter, so the splitter's own row
        // is counted here; the remainder is the height the two panels share.
        double sumOtherRows = 0;
        for (int i = 0; i < grid.RowDefinitions.Count; i++)
        {
            if (i != splitterRow - 1 && i != nextRowIndex)
            {
                sumOtherRows += grid.RowDefinitions[i].ActualHeight;
            }
        }

        double workableHeight = grid.ActualHeight - sumOtherRows;
        // Example: grid 600 with other rows totalling 100 gives workable 500; with minNext 150 the
        // maximum is 350, so a wanted 400 becomes 350. Math.Max keeps the maximum at least
        // minPrev, because Math.Clamp throws when max is below min.
        double maxPrev = Math.Max(minPrev, workableHeight - minNext);

        double wantedHeight = previousRow.Height.Value;
        double clamped = Math.Clamp(wantedHeight, minPrev, maxPrev);

        // Writing Height starts another layout pass and raises LayoutUpdated again; the 0.5
        // tolerance leaves in-range values alone, so the handler settles instead of rewriting the
        // height on every pass.
        if (Math.Abs(clamped - wantedHeight) > 0.5)
        {
            previousRow.Height = new GridLength(clamped);
        }
    }

    private static bool TryGetRows(GridSplitter splitter, Grid grid, out RowDefinition previousRow, out int nextRowIndex)
    {
        previousRow = null!;
        nextRowIndex = -1;

        int splitterRow = Grid.GetRow(splitter);
        // The splitter needs a row both above and below it; in the first or last row, nothing is
        // clamped or reset.
        if (splitterRow <= 0 || splitterRow >= grid.RowDefinitions.Count - 1)
        {
            return false;
        }

        previousRow = grid.RowDefinitions[splitterRow - 1];
        nextRowIndex = splitterRow + 1;
        return true;
    }
}
