using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The reorder point grid: one editable row per product, in a list that
/// owns its own scroller.
/// </summary>
[EditionFeature(Feature.InventoryBasic)]
public sealed partial class ReorderLevelsGrid : UserControl
{
    private const int FocusAttempts = 8;

    private ReorderLevelsViewModel? watched;

    private ReorderLevelsViewModel? Levels => DataContext as ReorderLevelsViewModel;

    public ReorderLevelsGrid()
    {
        InitializeComponent();
        DataContextChanged += OnContextChanged;
        AttachedToVisualTree += (_, _) => Watch(DataContext as ReorderLevelsViewModel);
        DetachedFromVisualTree += (_, _) => Watch(null);
        LevelsRows.AddHandler(KeyDownEvent, OnRowsKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Brings the first refused row's refused box into view and focuses it.
    /// </summary>
    public void RevealRefused()
    {
        var vm = Levels;
        if (vm?.FirstRefusedRow is { } row)
            FocusRow(row, vm.FirstRefusedBox, FocusAttempts);
    }

    private void OnContextChanged(object? sender, EventArgs e)
    {
        // A detached control does not subscribe to the rows.
        if (this.IsAttachedToVisualTree())
            Watch(DataContext as ReorderLevelsViewModel);
    }

    private void Watch(ReorderLevelsViewModel? next)
    {
        // Repeated or identical contexts must not subscribe twice, or each change would scroll
        // twice.
        if (ReferenceEquals(watched, next)) return;
        if (watched is not null) watched.Rows.CollectionChanged -= OnRowsChanged;
        watched = next;
        if (watched is not null) watched.Rows.CollectionChanged += OnRowsChanged;
    }

    private void OnRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // An added row is brought into view; a reset lands at the top.
        // Post, so the panel has realised the container before the scroll
        // is asked of it.
        var target = e.Action switch
        {
            NotifyCollectionChangedAction.Add when e.NewStartingIndex >= 0 => e.NewStartingIndex,
            NotifyCollectionChangedAction.Reset => 0,
            _ => -1,
        };
        if (target < 0) return;
        Dispatcher.UIThread.Post(() =>
        {
            // The view-model may have moved on since the post was queued.
            if (target < (Levels?.Rows.Count ?? 0)) LevelsRows.ScrollIntoView(target);
        },
        DispatcherPriority.Background);
    }

    private void OnRemoveRow(object? sender, RoutedEventArgs e)
    {
        var vm = Levels;
        // The button's data context is the row it sits in, taken from the item template.
        if (vm is not null && (sender as Control)?.DataContext is ReorderLevelsRowViewModel row)
            vm.Remove(row);
    }

    private void OnRowsKeyDown(object? sender, KeyEventArgs e)
    {
        // Only plain Tab and Shift+Tab are handled; Ctrl+Tab and other combinations pass through.
        if (e.Key is not Key.Tab
            || e.KeyModifiers is not (KeyModifiers.None or KeyModifiers.Shift))
            return;
        // Keys from outside the rows list, or from controls not bound to a row, are ignored.
        if (Levels is not { } vm
            || e.Source is not Control source
            || source.DataContext is not ReorderLevelsRowViewModel
            || !LevelsRows.IsVisualAncestorOf(source))
            return;
        var backwards = e.KeyModifiers == KeyModifiers.Shift;
        var index = vm.Rows.IndexOf((ReorderLevelsRowViewModel)source.DataContext!);
        // The panel virtualises, so a row without a realised container is left to default Tab
        // handling.
        if (index < 0 || LevelsRows.ContainerFromIndex(index) is not { } container) return;
        var stops = StopsOf(container);
        // Only Tab leaving the row's last stop, or Shift+Tab leaving its first, is taken over; Tab
        // between boxes inside a row keeps the normal focus order.
        if (stops.Count == 0 || !ReferenceEquals(source, backwards ? stops[0] : stops[^1])) return;
        var next = index + (backwards ? -1 : 1);
        // At the first or last row nothing is handled, so Tab moves out of the grid as usual.
        if (next < 0 || next >= vm.Rows.Count) return;
        e.Handled = true;
        FocusRow(vm.Rows[next], backwards ? -1 : 0, FocusAttempts);
    }

    /// <summary>The tab stops of one row, in tab order: its enabled, visible, focusable text boxes.</summary>
    private static List<Control> StopsOf(Control container) =>
        [.. container.GetVisualDescendants()
            .OfType<TextBox>()
            .Where(box => box.Focusable && box.IsTabStop && box.IsEffectivelyVisible && box.IsEffectivelyEnabled)
            .OrderBy(box => box.TabIndex)];

    /// <summary>
    /// Scrolls a row into view and focuses one of its boxes: <paramref name="box"/> counts from the first, and a
    /// negative value counts back from the last. A row whose container is not realised yet is tried again after the
    /// next layout, at most <paramref name="attempts"/> times.
    /// </summary>
    private void FocusRow(ReorderLevelsRowViewModel row, int box, int attempts)
    {
        var index = Levels?.Rows.IndexOf(row) ?? -1;
        if (index < 0)
            return;
        LevelsRows.ScrollIntoView(index);
        Dispatcher.UIThread.Post(() =>
        {
            if (LevelsRows.ContainerFromIndex(index) is { } container && StopsOf(container) is { Count: > 0 } stops)
            {
                var at = box < 0 ? stops.Count + box : box;
                stops[Math.Clamp(at, 0, stops.Count - 1)].Focus(NavigationMethod.Tab);
            }
            else if (attempts > 0)
            {
                FocusRow(row, box, attempts - 1);
            }
        }, DispatcherPriority.Loaded);
    }
}
