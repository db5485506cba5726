/*
 * Builds the row cells of the purchase bills grid in code. Each static FuncDataTemplate ignores
 * both of its arguments and creates fresh controls for every cell it realizes, binding them by
 * property-name strings to the row's data context. These paths are checked only at runtime, so
 * renaming a row property without updating its string here breaks that cell without a compile
 * error. The total and balance cells share BuildFigureCell and differ only in their path and
 * emphasis.
 */
using Avalonia;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Procurement;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using TalroVia.Core;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using FluentIcons.Common;
using TalroVia.Domain.Payments;

namespace TalroVia.Presentation.Views;

public sealed partial class PurchaseBillsPageView : UserControl
{

    private static readonly FuncDataTemplate<object> NotesCellTemplate = new((_, _) =>
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Notes"));
        text.VerticalAlignment = VerticalAlignment.Center;
        text.TextWrapping = TextWrapping.Wrap;
        // Adds the "danger" class while IsOverdue is true and removes it when it turns false, so
        // overdue rows restyle without the template being rebuilt.
        text.BindClass("danger", new Binding("IsOverdue"), null);
        return text;
    });

    private static readonly FuncDataTemplate<object> TotalCellTemplate = new((_, _) =>
        BuildFigureCell("TotalText", strong: false));

    private static readonly FuncDataTemplate<object> BalanceCellTemplate = new((_, _) =>
        BuildFigureCell("BalanceText", strong: true));

    private static readonly FuncDataTemplate<object> StatusCellTemplate = new((_, _) =>
    {
        var panel = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };

        var pill = new StatusPill();
        pill.Bind(StatusPill.TextProperty, new Binding("StatusText"));
        pill.Bind(StatusPill.ToneProperty, new Binding("StatusTone"));
        pill.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(pill);

        var dueFigure = new FitFigure
        {
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The visibility binding sits on the FitFigure wrapper rather than the text, so bills
        // without a due date show the status pill alone.
        dueFigure.Bind(Visual.IsVisibleProperty, new Binding("HasDueDate"));
        var dueText = new TextBlock();
        dueText.Bind(TextBlock.TextProperty, new Binding("DueText"));
        dueText.Classes.Add("hint");
        // Keeps the due text on a single line inside the FitFigure.
        dueText.TextWrapping = TextWrapping.NoWrap;
        dueFigure.Child = dueText;
        panel.Children.Add(dueFigure);

        return panel;
    });

    private static readonly FuncDataTemplate<object> BillNumberCellTemplate = new((_, _) =>
    {
        var panel = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };

        var number = new TextBlock();
        number.Bind(TextBlock.TextProperty, new Binding("BillNumber"));
        number.Classes.Add("strong");
        // Fixes the number to left-to-right, so its characters keep their order even when the
        // view's flow direction is right-to-left.
        number.FlowDirection = FlowDirection.LeftToRight;
        panel.Children.Add(number);

        var stamp = new StampText();
        stamp.Bind(StampText.StampProperty, new Binding("CreatedStamp"));
        stamp.Classes.Add("hint");
        panel.Children.Add(stamp);

        return panel;
    });

    private static readonly FuncDataTemplate<object> SupplierCellTemplate = new((_, _) =>
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("SupplierName"));
        text.FontWeight = FontWeight.SemiBold;
        text.VerticalAlignment = VerticalAlignment.Center;
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    });

    /// <summary>
    /// Creates a right-aligned figure cell bound to the given path. For example, the balance
    /// template passes ("BalanceText", true), so its text gets both the "figure" and "strong"
    /// classes, while the total gets only "figure".
    /// </summary>
    private static Control BuildFigureCell(string path, bool strong)
    {
        var figure = new FitFigure
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };

        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(path));
        text.Classes.Add("figure");
        if (strong)
        {
            text.Classes.Add("strong");
        }
        // Voided bills also get the "hint" class, and it is removed again if IsVoided becomes
        // false.
        text.BindClass("hint", new Binding("IsVoided"), null);
        text.TextWrapping = TextWrapping.NoWrap;
        figure.Child = text;

        return figure;
    }
}
