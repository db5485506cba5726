using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>The lots of a no-receipt return, as plain vertical rows. Purely a view — the lots
/// and which one is picked are the view-model's.</summary>
public sealed partial class NoReceiptItemsView : UserControl
{

    /// <summary>One lot row: a card marked selected or expired that carries its lot in the Tag,
    /// with the lot's title over a wrapping caption.</summary>
    private IDataTemplate LotTemplate => new FuncDataTemplate<object>((_, _) => BuildLot());

    /// <summary>
    /// Builds a fresh tree for each row. The bindings resolve against the row's item, so that item
    /// must expose Title, Detail, IsSelected, IsExpired and Index.
    /// </summary>
    private Control BuildLot()
    {
        var lot = new Border();
        lot.Classes.Add("nr-lot");
        lot.BindClass("selected", new Binding("IsSelected"), null);
        lot.BindClass("expired", new Binding("IsExpired"), null);
        // The lot's place in the list rides in Tag so the press handler can read which lot this card stands for from
        // the sender.
        lot.Bind(Control.TagProperty, new Binding("Index"));
        // Direct and Bubble together let a press on the card itself or on either text block inside
        // it reach the handler.
        lot.AddHandler(InputElement.PointerPressedEvent, OnLotPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Screen readers announce the card by the same title that is shown.
        lot.Bind(AutomationProperties.NameProperty, new Binding("Title"));

        var rows = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 2d,
        };
        lot.Child = rows;

        var title = new TextBlock();
        rows.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // Font size and brush follow the theme resources live, so a resource change restyles rows
        // that already exist.
        title.Bind(TextBlock.FontSizeProperty, title.GetResourceObservable("BrarivanFontBodyLarge"));
        title.FontWeight = FontWeight.SemiBold;

        var detail = new TextBlock();
        rows.Children.Add(detail);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Bind(TextBlock.FontSizeProperty, detail.GetResourceObservable("BrarivanFontCaption"));
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("BrarivanText2Brush"));
        detail.TextWrapping = TextWrapping.Wrap;

        return lot;
    }
}
