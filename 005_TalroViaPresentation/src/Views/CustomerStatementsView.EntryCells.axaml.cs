/*
 * Static builders for the cells of one statement entry row and for the panel that lays out the
 * entries. Each cell binds by property name to the row's data context: What, Detail, Debit,
 * Credit, Balance, BalanceCaption, BalanceValue and IsInfo.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TalroVia.Core;
using TalroVia.Core.Editions;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Navigation;
using System;

namespace TalroVia.Presentation.Views;

public sealed partial class CustomerStatementsView : UserControl, IPageViewLifecycle
{
    private static Control BuildEntryWhat()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("What"));
        text.Classes.Add("statement-what");
        // The statement-info class is on only while IsInfo is true. The same toggle appears on the
        // detail cell, so both texts restyle together.
        text.BindClass("statement-info", new Binding("IsInfo"), null);
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }

    private static Control BuildEntryDetail()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Detail"));
        text.BindClass("statement-info", new Binding("IsInfo"), null);
        text.TextWrapping = TextWrapping.Wrap;
        // Detail is capped at two lines with an ellipsis. The tooltip bound to the same Detail
        // keeps the cut-off text readable.
        text.MaxLines = 2;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Bind(ToolTip.TipProperty, new Binding("Detail"));
        return text;
    }

    private static Control BuildDebitFigure() => BuildFigure("Debit");

    private static Control BuildCreditFigure() => BuildFigure("Credit");

    /// <summary>
    /// The path argument picks the bound property, so Debit and Credit share one layout. The
    /// right-aligned text sits inside a FitFigure.
    /// </summary>
    private static Control BuildFigure(string path)
    {
        var figure = new FitFigure
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        var text = new TextBlock();
        figure.Child = text;
        text.Bind(TextBlock.TextProperty, new Binding(path));
        text.Classes.Add("sellytable-text");
        text.Classes.Add("tabular");
        text.TextAlignment = TextAlignment.Right;
        return figure;
    }

    private static Control BuildBalance()
    {
        var balance = new BalanceText();
        balance.Bind(BalanceText.TextProperty, new Binding("Balance"));
        balance.Bind(BalanceText.CaptionProperty, new Binding("BalanceCaption"));
        // The direction comes from the raw BalanceValue through the converter, while the visible
        // text comes from Balance.
        balance.Bind(BalanceText.DirectionProperty, new Binding("BalanceValue")
        {
            Converter = StatementDirectionConverter.Instance
        });
        return balance;
    }

    private static Panel BuildItemsPanel()
    {
        var panel = new WrapPanel();
        // Orientation is set at Template priority, so a local value can still override it.
        panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    }
}
