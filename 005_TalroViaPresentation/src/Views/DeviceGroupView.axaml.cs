using System;
using System.Linq;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>IMEI / Serial wizard group — one per model+variant on its own panel: the rows grid with a
/// click-to-decide status and a × per row, and the paste check whose lines needing a decision are
/// click-to-decide.</summary>
[EditionFeature(Feature.Serialisation)]
public sealed partial class DeviceGroupView : UserControl
{
    /// <summary>True when the paste area owns a Ctrl+A — the page must not run its own “select whole doc”.</summary>
    internal bool CheckPaste()
    {
        if (this.Group is { IsPasteMode: true } group)
        {
            // The check is started without awaiting; the returned task is handed to Observe rather
            // than blocking the key handler.
            SerialNumbersPageView.Observe(group.Paste.CheckAsync());
            return true;
        }
        return false;
    }

    private DeviceGroupViewModel? Group => this.DataContext as DeviceGroupViewModel;

    // The page's VM, for the shell‑owned actions (explained lines). Null until the group is realised.
    private AddSerialsViewModel? Page => (this.FindAncestorOfType<AddSerialsView>())?.DataContext as AddSerialsViewModel;

    private void ScrollToEnd()
    {
        // Takes the first ScrollViewer inside the rows control; if there is none, nothing scrolls.
        ScrollViewer? sv = this.FindControl<ItemsControl>("Rows") is { } rows ? rows.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault() : null;
        sv?.ScrollToEnd();
    }

    private void FocusBox(DeviceRowViewModel row, string tag)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (this.FindControl<ItemsControl>("Rows") is { } rows)
            {
                // The index is -1 when the row is missing or there is no group, and is clamped to
                // 0, so the first row is scrolled to instead.
                int i = Group?.Rows.IndexOf(row) ?? -1;
                rows.ScrollIntoView(Math.Max(0, i));
                if (rows.ContainerFromIndex(Math.Max(0, i)) is { } container)
                {
                    TextBox? box = container.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t => Equals(t.Tag, tag));
                    // Focus is posted once more so it runs after the current dispatch; if no box
                    // carries the tag, nothing is focused.
                    Dispatcher.UIThread.Post(() => box?.Focus());
                }
            }
        }, DispatcherPriority.Loaded);
    }

    internal void FocusRow(DeviceRowViewModel row, DeviceFocusBox box, InputField field)
    {
        ItemsControl? rows = this.FindControl<ItemsControl>("Rows");
        if (row is not null && Group is { } g && rows is not null)
        {
            int i = g.Rows.IndexOf(row);
            if (i >= 0)
            {
                rows.ScrollIntoView(i);   // virtualised — the target may not have a container until it's scrolled into view
            }
        }
        Dispatcher.UIThread.Post(() =>
        {
            // The group and index are read again at Loaded priority, after the ScrollIntoView
            // above has had a chance to realise the container.
            if (rows is not null
                && Group is { } g
                && rows.ContainerFromIndex(g.Rows.IndexOf(row)) is { } container
                && container.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t => Equals(t.Tag, field)) is { } target)
            {
                if (box == DeviceFocusBox.Qty)
                {
                    target.SelectAll();   // first keystroke replaces (one digit)
                }
                target.Focus();
            }
        }, DispatcherPriority.Loaded);
    }

    private void OnRemoveGroup(object? sender, RoutedEventArgs e)
    {
        if (this.Group is { } g)
        {
            // Page is null until the view sits under an AddSerialsView, and then the removal is
            // skipped.
            this.Page?.RequestRemoveGroup(g);
        }
    }

    private void OnRemoveRow(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: DeviceRowViewModel row })
        {
            this.Page?.RemoveRow(row);
        }
    }

    private void OnStatusPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only rows that need a decision react to a click; other status clicks do nothing.
        if (sender is Control { DataContext: DeviceRowViewModel row } && row.NeedsDecision)
        {
            this.Page?.DecideRow(row);
        }
    }

    private void OnPasteCheck(object? sender, RoutedEventArgs e)
    {
        if (this.Group is { } group)
        {
            SerialNumbersPageView.Observe(group.Paste.CheckAsync());
        }
    }

    private void OnPasteAdd(object? sender, RoutedEventArgs e)
    {
        this.Group?.Paste.AddReady();
    }

    private void OnPasteLinePressed(object? sender, PointerPressedEventArgs e)
    {
        // Only pasted lines that need a decision open a decision, and they are decided against
        // this group's paste state.
        if (this.Group is { } group && sender is Control { DataContext: DevicePasteLine line } && line.NeedsDecision)
        {
            this.Page?.DecideLine(line, group.Paste);
        }
    }
}
