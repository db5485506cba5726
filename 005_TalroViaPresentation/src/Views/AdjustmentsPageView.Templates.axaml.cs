using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Common;
using FluentIcons.Avalonia;
using TalroVia.Application.Catalog.Search;
using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Vista del ajuste de existencias: opciones marcables, paneles de tarjetas
/// y las celdas de cada línea (producto y magnitud con signo).
/// </summary>
public sealed partial class AdjustmentsPageView : Avalonia.Controls.UserControl
{

    // Panel horizontal de las opciones.
    internal static readonly FuncTemplate<Panel?> OptionsItemsPanel = new(() => new WrapPanel
    {
        Orientation = Orientation.Horizontal,
    });

    // Opción marcable: el contenido y el estado marcado van a la fila.
    internal static readonly FuncDataTemplate<object> OptionItemTemplate = new((_, _) => new CheckBox
    {
        [!ContentControl.ContentProperty] = new Binding("Label"),
        [!ToggleButton.IsCheckedProperty] = new Binding("IsSelected") { Mode = BindingMode.TwoWay },
        Margin = new Thickness(0, 0, 16, 0),
        FlowDirection = FlowDirection.LeftToRight,
    });

    // Panel de tarjetas de ancho fijo.
    internal static readonly FuncTemplate<Panel?> CardsItemsPanel = new(() => new WrapPanel
    {
        Orientation = Orientation.Horizontal,
        ItemWidth = 240,
        ItemSpacing = 24,
        LineSpacing = 16,
    });

    // Celda del producto: nombre y detalle.
    internal static readonly FuncDataTemplate<object> ProductCellTemplate = new((_, _) => new ProductCell
    {
        [!ProductCell.ProductNameProperty] = new Binding("ProductName"),
        [!ProductCell.DetailProperty] = new Binding("Detail"),
    });

    // Magnitud con signo y unidad, con una pista debajo cuando corresponde.
    internal static readonly FuncDataTemplate<object> QuantityCellTemplate = new((_, _) => new StackPanel
    {
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new SignedQuantityCell
            {
                // These bindings name the row's properties by string and resolve against the item
                // at run time. Renaming a row property does not break the build; the cell just
                // shows nothing. Unlike QuantityFigureTemplate, this cell also binds Unit. The
                // hint below it takes no space when HasHint is false.
                [!SignedQuantityCell.TextProperty] = new Binding("QuantityText"),
                [!SignedQuantityCell.UnitProperty] = new Binding("Unit"),
                [!SignedQuantityCell.SignProperty] = new Binding("Sign"),
                HorizontalAlignment = HorizontalAlignment.Right,
            },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Hint"),
                [!Visual.IsVisibleProperty] = new Binding("HasHint"),
                Classes = { "figure", "hint" },
            },
        },
    });

    // Magnitud con signo ajustada al espacio disponible.
    internal static readonly FuncDataTemplate<object> QuantityFigureTemplate = new((_, _) => new FitFigure
    {
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center,
        Child = new SignedQuantityCell
        {
            [!SignedQuantityCell.TextProperty] = new Binding("QuantityText"),
            [!SignedQuantityCell.SignProperty] = new Binding("Sign"),
        },
    });
}
