/*
 * Builds in code the templates for this view: two horizontal header strips of fixed-width text
 * blocks, and a row list in a height-capped vertical scroller. It also moves focus between the
 * serial boxes. Every focus action is posted to the UI dispatcher, so it runs after the current
 * event has finished. Boxes are found among the visual descendants of the "Rows" control by
 * matching the row view model by reference and the box's string tag. When a box loses focus to
 * anything but a box of the same row, the page is asked to complete the row.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// One row of serial boxes per incoming line. Owns focus movement between the boxes.
/// </summary>
public sealed partial class DeviceGroupView : UserControl
{
    static readonly ITemplate<Panel?> FirstHeadsPanel = new FuncTemplate<Panel?>(() =>
        new StackPanel { Orientation = Orientation.Horizontal });

    static readonly IDataTemplate FirstHeadTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var head = new TextBlock
        {
            Margin = new Thickness(0, 0, 4, 0),
            Width = 112,
            Classes = { "device-head" },
        };
        // An empty binding binds the text to the item itself, so each header shows the item's
        // string form.
        head.Bind(TextBlock.TextProperty, new Binding());
        return head;
    });

    static readonly ITemplate<Panel?> SecondHeadsPanel = new FuncTemplate<Panel?>(() =>
        new StackPanel { Orientation = Orientation.Horizontal });

    static readonly IDataTemplate SecondHeadTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var head = new TextBlock
        {
            Margin = new Thickness(0, 0, 4, 0),
            Width = 112,
            Classes = { "device-head" },
        };
        head.Bind(TextBlock.TextProperty, new Binding());
        return head;
    });

    /// <summary>
    /// The template binding lets the panel set on the control, such as RowsPanel, lay out the rows.
    /// With horizontal scrolling disabled, rows are measured to the viewer's width.
    /// </summary>
    static readonly IControlTemplate RowsTemplate = new FuncControlTemplate<ItemsControl>((_, _) =>
    {
        var presenter = new ItemsPresenter();
        presenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));
        return new ScrollViewer
        {
            MaxHeight = 660,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = presenter,
        };
    });

    /// <summary>
    /// A virtualizing panel may not create boxes for rows outside the view, so the descendant
    /// searches below can come up empty.
    /// </summary>
    static readonly ITemplate<Panel?> RowsPanel = new FuncTemplate<Panel?>(() =>
        new VirtualizingStackPanel());

    /// <summary>Leaving a box for anything but another box of the same row completes the row.</summary>
    void OnBoxLostFocus(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AddSerialsViewModel page)
        {
            return;
        }
        // Deferring the check lets it see the element that received focus, not the state during
        // the lost-focus event.
        Dispatcher.UIThread.Post(() =>
        {
            // Focus that stays on a box bound to the same row object means the row is still being
            // edited.
            if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is DeviceCodeBox
                    { DataContext: DeviceRowViewModel } movedTo
                && ReferenceEquals(movedTo.DataContext, ((DeviceCodeBox)e.Source!).DataContext))
            {
                return;
            }
            SerialNumbersPageView.Observe(page.CompleteRowAsync());
        });
    }

    /// <summary>Focuses the box with the given tag in the given row.</summary>
    internal void OnBoxSettled(DeviceRowViewModel row, string tag)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var rows = this.FindControl<ItemsControl>("Rows");
            if (rows is null)
            {
                return;
            }
            // If no box matches, nothing is focused.
            var first = rows.GetVisualDescendants().OfType<DeviceCodeBox>().FirstOrDefault(
                b => ReferenceEquals(b.DataContext, row) && b.Tag as string == tag);
            first?.Focus();
        });
    }

    /// <summary>Focuses the given field if there is one; otherwise the row's box,
    /// falling back to the scan box.</summary>
    internal void MoveFocus(InputField? field, DeviceFocusBox box, DeviceRowViewModel? row)
    {
        var rows = this.FindControl<ItemsControl>("Rows");
        Dispatcher.UIThread.Post(() =>
        {
            if (field != null)
            {
                field.RequestFocus();
                return;
            }
            // Any value other than Second targets the "serial" box.
            var tag = box == DeviceFocusBox.Second ? "second" : "serial";
            var target = row is null
                ? null
                : rows?.GetVisualDescendants().OfType<DeviceCodeBox>().FirstOrDefault(
                    each => ReferenceEquals(each.DataContext, row) && each.Tag as string == tag);
            (target ?? this.FindControl<DeviceCodeBox>("ScanBox"))?.Focus();
        });
    }
}
