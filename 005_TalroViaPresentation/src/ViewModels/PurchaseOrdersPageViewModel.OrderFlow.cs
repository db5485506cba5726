/*
 * Builds what one order's screen shows: the localised labels, each line's ordered, arrived,
 * still-to-come and cost cells, and the facts beside the lines (supplier, dates, and who made,
 * approved, sent, shared or ended the order). SetDetail calls LineOf for every line and records
 * the language the lines were built in. ResolveOrderWords, run from Resolve, rebuilds those lines
 * when the language has changed since. The supplier panel is wired here: a supplier it creates or
 * picks is chosen on the open draft, and closing it refreshes the page. AttachSupplierPanel runs
 * from the constructor and creates supplierQuickAdd, which the list loads and every new editor
 * use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalroVia.Application.Procurement;
using TalroVia.Application.PurchaseDocuments;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class PurchaseOrdersPageViewModel
{
    /// <summary>
    /// Runs from Resolve on every re-resolve; the labels are read fresh each time, but the held
    /// order's lines are rebuilt only when the language SetDetail recorded differs from the current
    /// one.
    /// </summary>
    void ResolveOrderWords()
    {
        BackLabel = Localiser.Text(PurchaseOrdersStringKeys.Back);
        PrintLabel = Localiser.Text(PurchaseOrdersStringKeys.Print);
        ShareLabel = Localiser.Text(PurchaseOrdersStringKeys.Share);
        CloseOrderLabel = Localiser.Text(PurchaseOrdersStringKeys.CloseOrder);
        CancelOrderLabel = Localiser.Text(PurchaseOrdersStringKeys.CancelOrder);
        EditOrderLabel = Localiser.Text(PurchaseOrdersStringKeys.EditOrder);
        DetailsHeading = Localiser.Text(PurchaseOrdersStringKeys.DetailsHeading);
        DeliveriesHeading = Localiser.Text(PurchaseOrdersStringKeys.DeliveriesHeading);
        ArrivedHeading = Localiser.Text(PurchaseOrdersStringKeys.ArrivedHeading);
        ColumnProduct = Localiser.Text(PurchaseOrdersStringKeys.ColumnProduct);
        ColumnOrdered = Localiser.Text(PurchaseOrdersStringKeys.ColumnOrderedQty);
        ColumnArrived = Localiser.Text(PurchaseOrdersStringKeys.ColumnArrived);
        ColumnStillToCome = Localiser.Text(PurchaseOrdersStringKeys.ColumnStillToCome);
        ColumnCost = Localiser.Text(PurchaseOrdersStringKeys.ColumnCost);
        FooterOrdered = Localiser.Text(PurchaseOrdersStringKeys.FooterOrdered);
        FooterArrived = Localiser.Text(PurchaseOrdersStringKeys.FooterArrived);
        FooterToCome = Localiser.Text(PurchaseOrdersStringKeys.FooterToCome);

        // The held order's lines are text composed in the language the shop held then — a
        // language change while the page is open rebuilds them.
        if (detail is not null && !string.Equals(detailLanguage, Localiser.Language.ToString(), StringComparison.Ordinal))
            SetDetail(detail);
    }

    /// <summary>One line of the order's screen.</summary>
    PurchaseOrderDetailLineViewModel LineOf(PurchaseOrderLineView line)
    {
        // The arrived cell carries only the "nothing yet" words when nothing has been received;
        // otherwise it is empty, because the received amount has its own cell below.
        var arrived = line.Received.IsZero
            ? Localiser.Text(PurchaseOrdersStringKeys.NothingYet)
            : string.Empty;
        // A line counted in the product's own unit (a kilogram) reads in it in every column, as it was typed.
        var own = line.Pack is { IsPack: false, OwnUnit: { FactorToBase: > 1 } ownUnit } ? ownUnit : null;
        // The ordered cell goes through PackEntry when the line has a pack, or an own unit with a
        // factor above one; any other line shows the bare quantity.
        var ordered = line.Pack is { } pack && (pack.IsPack || own is not null)
            ? PackEntry.Written(Localiser, Formatter, pack, line.Ordered, services.UnitNames)
            : Formatter.QuantityPlain(line.Ordered);
        // Received and still-to-come convert into the own unit only when own was found; a pack
        // line (IsPack true) leaves own null, so these two cells stay in the plain quantity while
        // the ordered cell names the pack.
        var received = Formatter.QuantityPlain(own is null ? line.Received : PackEntry.InOwnUnit(line.Received, own));
        var toCome = Formatter.QuantityPlain(own is null ? line.StillToCome : PackEntry.InOwnUnit(line.StillToCome, own));
        // Empty without the cost permission. With both a unit cost and a line total, the
        // pack-aware per-unit text is tried first and the plain unit cost is the fallback when
        // that returns null; if either value is missing the cell says the cost is still to
        // confirm.
        var cost = !ShowsCost ? string.Empty
            : line.UnitCost is { } cents && line.LineTotal is { } total
                ? PackEntry.CostEachWritten(Localiser, Formatter, line.Pack ?? WrittenPack.None, total, services.UnitNames, line.Ordered) ?? Formatter.AmountPlain(cents)
                : Localiser.Text(PurchaseOrdersStringKeys.CostToConfirm);

        // Arguments go in the order the line view model takes them: product, arrived words,
        // ordered, received, still to come, cost.
        return new PurchaseOrderDetailLineViewModel(line.ProductName, arrived, ordered, received, toCome, cost);
    }

    /// <summary>The facts beside the lines: who, when, and the dates.</summary>
    List<IdentityCell> FactsOf(PurchaseOrderDetail order)
    {
        // The supplier and order-date facts always come first; a demand list shows the "no
        // supplier yet" words in place of a name.
        var facts = new List<IdentityCell>
        {
            new(Localiser.Text(PurchaseOrdersStringKeys.FactSupplier),
                // A demand list has no supplier chosen.
                order.IsDemandList ? Localiser.Text(PurchaseOrdersStringKeys.NoSupplierYet) : order.SupplierName, false),
            new(Localiser.Text(PurchaseOrdersStringKeys.FactOrdered), Formatter.BusinessDate(order.OrderDate), true),
        };

        // The expected fact is added only when the order has an expected date.
        if (order.ExpectedDate is { } expected)
        {
            // A late count above zero switches to the plural "late" text carrying both the date
            // and the days; for example, expected on day 100 and read on day 103 gives 3.
            var late = ExpectedLateDays(order, expected);
            facts.Add(new IdentityCell(Localiser.Text(PurchaseOrdersStringKeys.FactExpected),
                late > 0
                    ? Localiser.Plural(PurchaseOrdersStringKeys.FactExpectedLate, late,
                        new Dictionary<string, string>(StringComparer.Ordinal) { ["date"] = Formatter.BusinessDate(expected), ["days"] = Formatter.Count(late) })
                    : Formatter.BusinessDate(expected), true));
        }

        // "Made by" is always present; approved, sent and shared each appear only once that act
        // has been recorded, in this fixed order.
        facts.Add(new IdentityCell(Localiser.Text(PurchaseOrdersStringKeys.FactMadeBy), WhoWhen(order.Created), false));
        if (order.Approved is not null)
            facts.Add(new IdentityCell(Localiser.Text(PurchaseOrdersStringKeys.FactApproved), WhoWhen(order.Approved), false));
        if (order.Sent is not null)
            facts.Add(new IdentityCell(Localiser.Text(PurchaseOrdersStringKeys.FactSent), WhoWhen(order.Sent), false));
        if (order.Shared is not null)
            facts.Add(new IdentityCell(Localiser.Text(PurchaseOrdersStringKeys.FactShared), WhoWhen(order.Shared), false));
        // An ended act is labelled cancelled when the status is Cancelled and closed for any other
        // status.
        if (order.Ended is not null)
        {
            facts.Add(new IdentityCell(
                Localiser.Text(order.Status == PurchaseOrderStatus.Cancelled ? PurchaseOrdersStringKeys.FactCancelled : PurchaseOrdersStringKeys.FactClosed),
                WhoWhen(order.Ended), false));

            // Why an order was closed or cancelled is kept beside it.
            if (order.EndReason.Length > 0)
                facts.Add(new IdentityCell(Localiser.Text(PurchaseOrdersStringKeys.FactReason), order.EndReason, false));
        }

        // The note comes last and only when it is not empty.
        if (order.Note.Length > 0)
            facts.Add(new IdentityCell(Localiser.Text(PurchaseOrdersStringKeys.FactNote), order.Note, false));

        return facts;
    }

    /// <summary>Whole days a sent or part-received order is past the date agreed with its supplier.</summary>
    int ExpectedLateDays(PurchaseOrderDetail order, DateOnly expected)
    {
        // Only Sent and PartReceived orders can be late; a draft, received, closed or cancelled
        // order reports 0 even when its expected date has passed.
        if (order.Status is not PurchaseOrderStatus.Sent and not PurchaseOrderStatus.PartReceived)
            return 0;
        // Days are the difference of day numbers, clamped at zero so an expected date still ahead
        // gives 0 rather than a negative count.
        return Math.Max(0, services.Today().DayNumber - expected.DayNumber);
    }

    /// <summary>
    /// Fills the who-and-when sentence with the actor's name and the act's UTC time formatted as a
    /// date and time.
    /// </summary>
    string WhoWhen(DocumentAct act) => Localiser.Text(PurchaseOrdersStringKeys.FactWhoWhen, new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["name"] = act.Name,
        ["when"] = Formatter.DateAndTime(act.AtUtc),
    });

    /// <summary>The page's own hand in the editor's supplier modal — the editor never names it.</summary>
    public SupplierEditorViewModel? SupplierPanel { get; private set; }
    /// <summary>
    /// False while no panel was supplied.
    /// </summary>
    public bool IsSupplierOpen => SupplierPanel?.IsOpen ?? false;

    /// <summary>
    /// Holds the supplier panel and its quick-add; a supplier the panel creates or picks is
    /// chosen on the open draft.
    /// </summary>
    void AttachSupplierPanel(SupplierEditorViewModel? panel)
    {
        // The quick-add is built even with a null panel; the permission is passed as a lambda so
        // each check reads the permission as it stands at that moment.
        SupplierPanel = panel;
        supplierQuickAdd = new SupplierQuickAdd(panel, () => services.Permissions.Has(Permissions.SupplierCreate), Localiser);
        if (panel is null)
            return;

        // The choose tasks are started and discarded, so these handlers return at once; a closed
        // panel triggers Refresh so IsSupplierOpen and the overlay state are read again.
        panel.Created += (_, created) => _ = ChooseSupplierOnEditorAsync(created.SupplierUid);
        panel.ExistingChosen += (_, uid) => _ = ChooseSupplierOnEditorAsync(uid);
        panel.Closed += (_, _) => Refresh();
    }

    /// <summary>
    /// With no editor open the supplier is not applied anywhere, and only the refresh runs.
    /// </summary>
    async Task ChooseSupplierOnEditorAsync(Guid supplierUid)
    {
        if (Editor is { } editor)
            await editor.ChooseSupplierAsync(supplierUid);

        // Refresh runs after the choice has been awaited, so the editor's new supplier shows at
        // once.
        Refresh();
    }
}
