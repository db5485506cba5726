/*
 * Routes page events to the model and layout: a non-blank barcode is accepted when its field loses
 * focus, refresh requests reach the model, and resizing reshapes the action bar.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Categories;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class ProductPageView : UserControl
{
    private void OnBarcodeLostFocus(object? sender, FocusChangedEventArgs e)
    {
        // Skips a missing model and a barcode that is empty or only whitespace.
        if (Model is { Barcode: { } barcode } && barcode.Trim().Length > 0)
            ProductsPageView.Observe(Model.AcceptBarcodeAsync());
    }

    private void OnRefreshRequested(object? sender, EventArgs e)
    {
        Model?.Refresh();
    }

    /// <summary>
    /// Passes true only while the new width is strictly below the break width.
    /// </summary>
    private void OnPageSizeChanged(object? sender, SizeChangedEventArgs e) =>
        ShapeActionBar(e.NewSize.Width < ActionBarBreakWidth);
}
