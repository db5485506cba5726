using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;
using TalroVia.Application.Catalog;
using TalroVia.Presentation.ViewModels;
using System;
using System.Runtime.CompilerServices;

namespace TalroVia.Presentation.Views;
/// <summary>The card the product box shows beneath itself — a grid of product rows the shop picks from.</summary>
/// <remarks>It owns no model: the control assigns it its own <see cref="ProductPickerModel"/> when it opens it.</remarks>
public sealed class ProductPickerPanel : TemplatedControl
{
    private const string ListPart = "PART_List";

    /// <summary>How many placeholder rows the panel is prepared with off the open path.</summary>
    private const int PreparedRows = 8;

    /// <summary>The narrowest width the panel is opened at.</summary>
    public const double MinimumListWidth = 440;

    /// <summary>The widest width the panel is opened at.</summary>
    public const double MaximumListWidth = 640;

    /// <summary>Layers this panel has been scheduled against, so a layer is scheduled only once.</summary>
    private static readonly ConditionalWeakTable<PopoverLayer, object> Scheduled = new();

    private ProductPickerModel? followed;
    private Point? lastPointer;
    private bool pointerDriven;

    private ProductPickerModel? Model => DataContext as ProductPickerModel;

    /// <summary>Prepares the panel on the layer ahead of an open, filled with placeholder rows; a layer that already shows a surface is left as it is.</summary>
    public static void PrepareIn(PopoverLayer layer)
    {
        ArgumentNullException.ThrowIfNull(layer);
        // A layer already showing a surface is not disturbed, because preparing would swap that
        // surface's content.
        if (layer.OpenSurface is not null)
        {
            return;
        }

        ProductPickerPanel panel = layer.Surface<ProductPickerPanel>(static () => new ProductPickerPanel());
        // The prepared model has no catalogue and its rows carry fresh uids with empty text, so
        // they only warm up the template and can never match a real product.
        ProductPickerModel model = new(null);
        ProductPickerWords words = ProductPickerWords.Empty;
        for (int row = 0; row < PreparedRows; row++)
        {
            model.Rows.Add(
                            new ProductPickRow(
                                new ProductPick(
                                    Guid.NewGuid(),
                                    string.Empty,
                                    string.Empty,
                                    Array.Empty<string>(),
                                    string.Empty,
                                    string.Empty,
                                    null,
                                    null,
                                    null,
                                    false,
                                    default(TalroVia.Application.Catalog.SearchMatchTier)),
                                words));
        }

        // The placeholder model stays bound only until the control opens the panel and assigns its
        // own model.
        panel.DataContext = model;
        layer.Prepare(panel);
    }

    /// <summary>Schedules the layer's panel to be prepared once the layer is idle; the deferred body stands down when the owner is no longer visible or no longer on that layer.</summary>
    /// <remarks>Scheduled once per layer.</remarks>
    public static void PrepareWhenIdle(PopoverLayer layer, Control owner)
    {
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentNullException.ThrowIfNull(owner);
        // The table holds layers weakly, so a discarded layer does not stay alive just because it
        // was scheduled.
        if (Scheduled.TryGetValue(layer, out _))
        {
            return;
        }

        Scheduled.Add(layer, new object());
        PopoverLayer.SchedulePrepare(() =>
        {
            // By the time the layer is idle the owner may be hidden or moved; preparing then would
            // put the panel on a layer that will not show it.
            if (!owner.IsEffectivelyVisible)
            {
                return;
            }

            PopoverLayer? after = PopoverLayer.For(owner);
            if (after is not null && after == layer)
            {
                PrepareIn(layer);
            }
        });
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // Taps on a row pick it; the list is found by its part name.
        if (e.NameScope.Find<ListBox>(ListPart) is { } list)
        {
            list.Tapped += OnListTapped;
            list.PointerEntered += OnListPointerEntered;
        }
    }

    private void OnListPointerEntered(object? sender, PointerEventArgs e)
    {
        // Clearing the last point means the next pointer move over the list is treated as new
        // rather than compared with a stale position.
        lastPointer = null;
    }

    private void OnListTapped(object? sender, TappedEventArgs e)
    {
        if (Model is null)
        {
            return;
        }

        Visual? source = e.Source as Visual;
        // A tap anywhere inside a row, including the row itself, resolves to that row; taps on the
        // list's padding fall through unhandled.
        if (source?.FindAncestorOfType<ListBoxItem>(includeSelf: true) is { DataContext: ProductPickRow row })
        {
            // The row is highlighted before it is requested so the highlight matches the row being
            // picked.
            Model.Highlight(row);
            Model.Request(row);
            e.Handled = true;
        }
    }
}
