/*
 * Shows, as one tab of a customer's history, the purchase bills on which that person is the
 * supplier, with what has been paid and what is still owed. When the base class asks for a page,
 * ReadAsync fetches 25 bills through the bills operation and returns a delegate that builds the
 * rows only when it is invoked. ReadItemsAsync fetches one bill's lines through the details
 * operation when a row is expanded. Document and Item turn the query results into
 * CustomerHistoryRow values. Opening a bill goes to the optional openBill callback, and a null
 * callback also makes every row unopenable.
 */
using System.Collections.Immutable;
using TalroVia.Application.Customers;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>what the business bought from this customer - the bills they sold you, with what is still owed.</summary>
[EditionFeature(Feature.Operations)]
public sealed class CustomerHistoryBoughtTab : CustomerHistoryTab
{
    /// <summary>
    /// The list query, asked for one page of a supplier's bills at a time.
    /// </summary>
    private readonly ViewCustomerBillsOperation bills;
    /// <summary>
    /// The single-bill read, used only when a row's lines are wanted.
    /// </summary>
    private readonly ViewPurchaseBillOperation details;
    /// <summary>
    /// The clock is read afresh on each query, so AsOfUtc and the bill reference carry the moment
    /// of that read.
    /// </summary>
    private readonly Func<DateTimeOffset> now;
    /// <summary>
    /// Optional: when it is null, rows are built as not openable with an empty open label, and
    /// OpenDocument returns false.
    /// </summary>
    private readonly Func<Guid, bool>? openBill;

    public CustomerHistoryBoughtTab(
        ILocaliser localiser,
        IValueFormatter formatter,
        IActorSource actors,
        Presentation.Status.INotifier notifier,
        ViewCustomerBillsOperation bills,
        ViewPurchaseBillOperation details,
        Func<DateTimeOffset> now,
        Func<Guid, bool>? openBill)
        : base(CustomerHistoryTabs.BoughtFrom, localiser, formatter, actors, notifier)
    {
        // openBill is left out of these checks because a null callback is allowed.
        ArgumentNullException.ThrowIfNull(bills);
        ArgumentNullException.ThrowIfNull(details);
        ArgumentNullException.ThrowIfNull(now);
        this.bills = bills;
        this.details = details;
        this.now = now;
        this.openBill = openBill;
        Resolve();
    }

    public override string SearchPlaceholder => Localiser.Text(CustomerHistoryStringKeys.SearchBoughtFrom);
    public override string Title => Localiser.Text(CustomerHistoryStringKeys.TabBoughtFrom);

    /// <summary>
    /// Pages count from zero and hold 25 bills each, so page 2 asks for Offset 50 and Limit 25,
    /// which is bills 51 to 75.
    /// </summary>
    protected override async Task<Func<CustomerHistoryPageData>?> ReadAsync(
        UserActor actor, CustomerHistoryContext context, int page, CancellationToken cancellationToken)
    {
        // Every bill this person is the supplier on. One query, one batch for
        // the first item on each, not a round trip per row.
        var outcome = await bills.InvokeAsync(actor, new PurchaseBillQuery
        {
            AsOfUtc = now(),
            SupplierUid = context.SupplierUid,
            From = context.From,
            To = context.To,
            Search = context.Text,
            Offset = page * 25,
            Limit = 25,
        }, cancellationToken).ConfigureAwait(false);
        // A guard that did not execute, or a missing result, yields null instead of an exception.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is null)
        {
            return null;
        }
        var read = outcome.Result;
        // TotalCount is the count over every page, not this page's row count.
        return () =>
        {
            var items = new List<CustomerHistoryRow>();
            items.AddRange(read.Rows.Select(Document));
            return new CustomerHistoryPageData(items, read.TotalCount, string.Empty);
        };
    }

    protected override async Task<Func<IReadOnlyList<CustomerHistoryRow>>?> ReadItemsAsync(
        UserActor actor, CustomerHistoryRow document, CancellationToken cancellationToken)
    {
        // The reference pairs the row's bill uid with the current time.
        var outcome = await details.InvokeAsync(
            actor, new PurchaseBillReference(document.Uid, now()), cancellationToken).ConfigureAwait(false);
        // The pattern checks for null and binds the bill in one step.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } bill)
        {
            return null;
        }
        return () =>
        {
            var lines = new List<CustomerHistoryRow>();
            // Each line row keeps its parent bill's uid, which ties the lines to that bill.
            lines.AddRange(bill.Lines.Select(line => Item(document.Uid, line)));
            return lines;
        };
    }

    /// <summary>
    /// Without a callback this is false; with one, the callback's answer is passed through.
    /// </summary>
    protected override bool OpenDocument(Guid documentUid)
        => openBill?.Invoke(documentUid) ?? false;

    /// <summary>
    /// Fills the shared column keys with this tab's headings: "number" becomes the bill, "second"
    /// paid and "third" still owed.
    /// </summary>
    protected override void ResolveWords(Dictionary<string, string> words)
    {
        words["number"] = Localiser.Text(CustomerHistoryStringKeys.ColumnBill);
        words["second"] = Localiser.Text(CustomerHistoryStringKeys.ColumnPaid);
        words["third"] = Localiser.Text(CustomerHistoryStringKeys.ColumnStillOwed);
        Footnote = Localiser.Text(CustomerHistoryStringKeys.FootnoteBoughtFrom);
    }

    /// <summary>
    /// The plural form is picked from the raw total, and the count text comes from the formatter.
    /// </summary>
    protected override string CaptionFor(int total)
        => Localiser.Plural(CustomerHistoryStringKeys.CaptionBills, total, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = Formatter.Count(total),
        });

    // A person the business has never bought from is nothing to scroll.
    protected override (string Heading, string Body) EmptyStateFor(string name)
        => (Localiser.Text(CustomerHistoryStringKeys.EmptyBoughtFromHeading, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["name"] = name,
        }), Localiser.Text(CustomerHistoryStringKeys.EmptyBoughtFromText));

    private CustomerHistoryRow Document(CustomerBillRow read)
    {
        var bill = read.Bill;
        var items = read.Items;
        // With LineCount 3 the cell shows the first item plus a count of 2 through ItemsMore. With
        // 1 or 0 lines it shows FirstItem as it is.
        var item = items.LineCount > 1
            ? Localiser.Text(CustomerHistoryStringKeys.ItemsMore, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["first"] = items.FirstItem,
                ["count"] = Formatter.Count(items.LineCount - 1),
            })
            : items.FirstItem;
        // A bill settled partly by a trade-in - the same flag the sales
        // statement puts in the status column, in the detail's tone.
        var (statusLine, statusTone) = bill.TradeInSaleNumber.Length > 0
            ? (Localiser.Text(CustomerHistoryStringKeys.PillTradeIn, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["number"] = bill.TradeInSaleNumber,
            }), StatusTone.Info)
            : items.DeviceCount > 0
                ? (Localiser.Plural(CustomerHistoryStringKeys.PillDevices, items.DeviceCount, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["count"] = Formatter.Count(items.DeviceCount),
                }), StatusTone.Neutral)
                : (string.Empty, StatusTone.Neutral);
        // Uses the same status mapping as the bills list, so the wording and tone match.
        var (state, stateTone) = PurchaseBillWords.Status(bill.Status, Localiser);
        // Formatted once and reused in the joined summary and in the Total column.
        var total = Formatter.AmountPlain(bill.Total);
        // The with-block then sets the fields ForDocument takes no argument for. The last argument
        // is true only when the bill has at least one line.
        return CustomerHistoryRow.ForDocument(
            bill.BillUid,
            bill.DocumentNumber,
            Formatter.BusinessDate(bill.BusinessDay),
            string.Empty,
            item,
            string.Join(", ", bill.DocumentNumber, item, total, state),
            openBill is not null,
            openBill is { }
                ? Localiser.Text(CustomerHistoryStringKeys.OpenNamed, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["number"] = bill.DocumentNumber,
                })
                : string.Empty,
            items.LineCount > 0) with
        {
            Time = string.Empty,
            Tag = statusLine,
            TagTone = statusTone,
            // The plain figures the money columns are summed from a page at a
            // time, so the foot total checks out row by row.
            Total = total,
            Second = Formatter.AmountPlain(bill.Paid),
            Third = Formatter.AmountPlain(bill.Outstanding),
            OpenText = OpenWord(openBill),
            Status = state,
            StatusTone = stateTone,
        };
    }

    /// <summary>
    /// A line row carries only the product name and line total, and its joined text repeats both.
    /// </summary>
    private CustomerHistoryRow Item(Guid documentUid, PurchaseBillLineView line)
        => CustomerHistoryRow.ForLine(
            documentUid,
            line.ProductName,
            string.Empty,
            string.Empty,
            Formatter.AmountPlain(line.LineTotal),
            string.Join(", ", line.ProductName, Formatter.AmountPlain(line.LineTotal)));
}
