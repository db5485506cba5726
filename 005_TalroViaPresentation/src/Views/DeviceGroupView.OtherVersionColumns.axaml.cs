/*
 * Handles the row-level actions of a device group: removing the row and opening its floating
 * column windows. Removal closes every window tied to the group before asking the top-level view
 * model to drop it. A press on a tail column, a double-tap and a Tab press each ask DeviceColumns
 * for a set of windows keyed by FloatingColumnKeyOf. They then pass that set to OpenColumns to
 * show.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Presentation.ViewModels;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

public sealed partial class DeviceGroupView : UserControl
{

    private void OnRemoveRow(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not DeviceGroupRow group)
            return;

        // Looping over a snapshot means closing windows cannot disturb the enumeration.
        foreach (var window in OpenedFloatingColumns.ToArray())
        {
            if (FloatingColumnFor(window) == group)
                window.Close();
        }

        foreach (var window in DeviceColumns.OpenedFor(group))
            window.Close();

        if (TopLevel.GetTopLevel(this)?.DataContext is DevicesViewModel viewModel)
            viewModel.Remove(group);
    }

    private void OnDeviceTailColumnPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not DeviceGroupRow group || sender is not Control source)
            return;

        DeviceColumn column;
        try
        {
            // The control's Name must match a DeviceColumn member. A null name becomes an empty
            // string, which Enum.Parse rejects, so the press is ignored.
            column = Enum.Parse<DeviceColumn>(source.Name ?? string.Empty);
        }
        catch (ArgumentException)
        {
            return;
        }

        OpenColumns(DeviceColumns.WindowsForColumn(group, column, FloatingColumnKeyOf));
    }

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (e.Source is not Control { DataContext: DeviceGroupRow group })
            return;

        OpenColumns(DeviceColumns.WindowsForGroup(group, FloatingColumnKeyOf));
    }

    /// <summary>Tab opens the group's own windows; Shift+Tab its neighbour's.</summary>
    private void OnRowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Tab || DataContext is not DeviceGroupRow group
            || TopLevel.GetTopLevel(this)?.DataContext is not DevicesViewModel viewModel)
            return;

        // This is true only while Shift is held, and it tells WindowsForNeighbour which direction
        // to look.
        var before = (e.KeyModifiers & KeyModifiers.Shift) != 0;
        OpenColumns(DeviceColumns.WindowsForNeighbour(group, before, viewModel.Rows,
            FloatingColumnKeyOf));
        // Marking the event handled stops Tab from also doing its default focus navigation.
        e.Handled = true;
    }

    private static void OpenColumns(IEnumerable<DeviceColumnWindow> windows)
    {
        var lifetime = Application.Current?.ApplicationLifetime
            as IClassicDesktopStyleApplicationLifetime;
        // The owner is null when the app is not running under a classic desktop lifetime.
        var owner = lifetime?.MainWindow;

        foreach (var window in windows)
        {
            // Setting Topmost and then clearing it brings each window to the front when shown
            // without keeping it pinned.
            window.Topmost = true;
            window.Show(owner);
            window.Topmost = false;
        }
    }
}
