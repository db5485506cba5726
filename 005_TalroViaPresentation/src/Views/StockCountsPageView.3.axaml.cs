using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FluentIcons.Common;
using TalroVia.Application;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Security;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The physical-inventory page: draft a dated stock count, key counted stock, and
/// review the counts before they are approved.
/// </summary>
[EditionFeature(Feature.StockCounts)]
public sealed partial class StockCountsPageView : UserControl
{
    public StockCountsPageView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Handles keys in the barcode and counted-quantity cells of the editing grid.
    /// </summary>
    private void OnLineKey(object? sender, KeyEventArgs args)
    {
        // Any other key, sender or a box outside an ItemsControl passes through untouched.
        if (args.Key is not (Key.Enter or Key.Down or Key.Up)
            || sender is not ValidatedTextBox box
            || box.FindAncestorOfType<ItemsControl>() is not { } items)
        {
            return;
        }

        // Up moves back a line; Down and Enter move on.
        var delta = args.Key == Key.Up ? -1 : 1;
        // Marked handled only when FocusLineEdit reports success; otherwise the key still reaches
        // the box and the grid.
        if (ItemsInput.FocusLineEdit(items, box, delta))
        {
            args.Handled = true;
        }
    }
}
