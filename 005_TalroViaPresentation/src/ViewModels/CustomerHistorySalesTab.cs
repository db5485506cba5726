/*
 * Builds the customer history tab that lists the sales where this customer is the buyer. The base
 * tab calls ReadAsync for each page of 25 and ReadItemsAsync when a document row is expanded. Each
 * read runs its operation for the given actor and returns null when the guard does not report
 * Executed or there is no result. Otherwise it returns a function that turns the result into rows
 * through Document, StatusOf and Item. The optional openSale callback decides whether rows can be
 * opened and whether an open label is shown.
 */
using TalroVia.Application.Customers;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The Sold-to tab — the sales that carry this customer as their buyer.
/// Opening one hands the sale's UID to the caller, which brings up the
/// document in the Sales history list.
/// </summary>
public sealed class CustomerHistorySalesTab : CustomerHistoryTab {

    private readonly ViewCustomerSalesOperation sales;
    private readonly SaleDetailQuery details;
    /// <summary>
    /// Not null-checked, unlike the other dependencies: a null value is allowed and turns off
    /// opening and the open labels.
    /// </summary>
    private readonly Func<Guid, bool> openSale;

    /// <param name="openSale">Receives a sale's UID and brings its
    /// document up in the Sales history list; <see langword="null"/> means
    /// this place has no Sales screen to send the user to. Returns whether
    /// it opened.
    /// </param>
    public CustomerHistorySalesTab(
        ILocaliser localiser,
        IValueFormatter formatter,
        IActorSource actors,
        INotifier notifier,
        ViewCustomerSalesOperation sales,
        SaleDetailQuery details,
        Func<Guid, bool> openSale)
        : base(CustomerHistoryTabs.SoldTo, localiser, formatter, actors, notifier) {
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(details);

        this.sales = sales;
        this.details = details;
        this.openSale = openSale;

        Resolve();
    }

    public override string SearchPlaceholder => Localiser.Text(CustomerHistoryStringKeys.SearchSoldTo);

    public override string Title => Localiser.Text(CustomerHistoryStringKeys.TabSoldTo);

    /// <inheritdoc />
    protected override async Task<Func<CustomerHistoryPageData>?> ReadAsync(
        UserActor actor,
        CustomerHistoryContext context,
        int page,
        CancellationToken cancellationToken) {

        // The fifth and sixth arguments are page * 25 and 25, so page 2 passes 50 and 25.
        var read = await sales.InvokeAsync(actor, new CustomerHistoryQuery(
                context.CustomerUid,
                context.From,
                context.To,
                context.Text,
                page * 25,
                25),
            cancellationToken).ConfigureAwait(false);
        // A refused read or a missing result gives null, and no rows are built.
        if (read.Verdict != GuardVerdict.Executed || read.Result is null) {
            return null;
        }
        var result = read.Result;

        // The rows are built only when the returned function is invoked, not when the read
        // completes.
        return () => {
            var rows = new List<CustomerHistoryRow>(result.Rows.Count);
            rows.AddRange(result.Rows.Select(Document));
            // TotalMatches is the match count across all pages, not the number of rows on this
            // page.
            return new CustomerHistoryPageData(rows, result.TotalMatches, NoticeOf(result));
        };
    }

    /// <inheritdoc />
    protected override async Task<Func<IReadOnlyList<CustomerHistoryRow>>?> ReadItemsAsync(
        UserActor actor,
        CustomerHistoryRow document,
        CancellationToken cancellationToken) {

        // The line details are read by the expanded row's Uid.
        var read = await details.InvokeAsync(actor, document.Uid, cancellationToken).ConfigureAwait(false);
        if (read.Verdict != GuardVerdict.Executed || read.Result is null) {
            return null;
        }
        var sale = read.Result;

        return () => {
            var rows = new List<CustomerHistoryRow>(sale.Document.Lines.Count);
            // Each line row carries its parent document's Uid.
            rows.AddRange(sale.Document.Lines.Select(line => Item(document.Uid, line)));
            return rows;
        };
    }

    /// <inheritdoc />
    protected override bool OpenDocument(Guid documentUid) => openSale?.Invoke(documentUid) ?? false;

    /// <inheritdoc />
    protected override void ResolveWords(Dictionary<string, string> words) {
        // These keys name the row columns: the sale number, the payment methods, and the
        // on-account amount in the second column.
        words["number"] = Localiser.Text(CustomerHistoryStringKeys.ColumnSale);
        words["detail"] = Localiser.Text(CustomerHistoryStringKeys.ColumnPaidWith);
        words["second"] = Localiser.Text(CustomerHistoryStringKeys.ColumnOnAccount);
        Footnote = Localiser.Text(CustomerHistoryStringKeys.Footnote);
    }

    /// <inheritdoc />
    protected override string CaptionFor(int total) =>
        Localiser.Plural(CustomerHistoryStringKeys.CaptionSales, total,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(total) });

    /// <inheritdoc />
    protected override (string Heading, string Body) EmptyStateFor(string name) => (
        Localiser.Text(CustomerHistoryStringKeys.EmptySoldToHeading,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = name }),
        Localiser.Text(CustomerHistoryStringKeys.EmptySoldToText));

    /// <summary>
    /// The page's note — the salesperson's own sales only and, when the
    /// history is limited to a window, the window note.
    /// </summary>
    private string NoticeOf(CustomerSalesPage result) {
        var own = result.NarrowedToOwn
            ? Localiser.Text(CustomerHistoryStringKeys.NoticeOwnSales)
            : string.Empty;
        var window = result.WindowStart is null
            ? string.Empty
            : Localiser.Text(SalesHistoryStringKeys.WindowNote);
        // Both notes are joined with a space, a single note stands alone, and with no notes the
        // result is an empty string, not null.
        return own.Length > 0 && window.Length > 0 ? $"{own} {window}" : own + window;
    }

    /// <summary>
    /// One sale's document-level row.
    /// </summary>
    private CustomerHistoryRow Document(CustomerSaleRow sale) {
        var header = sale.Row.Summary;
        var afterSale = sale.Facts;
        // Despite its name, this holds the item summary, not the buyer. With LineCount 3 it is the
        // first item plus a count of 2; with 1 or 0 it is just FirstItem.
        var buyer = afterSale.LineCount > 1
            ? Localiser.Text(CustomerHistoryStringKeys.ItemsMore,
                new Dictionary<string, string>(StringComparer.Ordinal) {
                    ["first"] = afterSale.FirstItem,
                    ["count"] = Formatter.Count(afterSale.LineCount - 1)
                })
            : afterSale.FirstItem;
        var status = StatusOf(sale);
        // This text is used both in the spoken summary and as the total column.
        var total = Formatter.AmountPlain(header.Total);
        // The on-account column is filled only for a positive amount; zero or less leaves it
        // blank.
        var onAccount = afterSale.OnAccount.ScaledUnits > 0
            ? Formatter.AmountPlain(afterSale.OnAccount)
            : string.Empty;
        // A sale that corrects another and has not itself been replaced reads "correction of
        // <number>" instead of its status label.
        var secondary = afterSale.CorrectsNumber.Length > 0 && !afterSale.Replaced
            ? Localiser.Text(CustomerHistoryStringKeys.StatusCorrectionOf,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = afterSale.CorrectsNumber })
            : status.Label;

        // The arguments are positional. The row can be opened only when openSale is set, and it
        // can be expanded only when the sale has at least one line. OpenText is set afterwards
        // from OpenWord.
        return CustomerHistoryRow.ForDocument(
            header.Uid,
            header.BusinessNumber,
            Formatter.BusinessDate(header.BusinessDay),
            Formatter.TimeOf(header.OccurredAtUtc),
            buyer,
            // The sale number leads, then the items, the total and the
            // status.
            string.Join(", ", header.BusinessNumber, buyer, total, secondary),
            openSale is not null,
            OpenName(header.BusinessNumber),
            afterSale.LineCount > 0,
            "",
            "",
            StatusTone.Neutral,
            header.PaymentMethods,
            false,
            StatusTone.Neutral,
            total,
            onAccount,
            "",
            status.Label,
            status.Tone) with {
                OpenText = OpenWord(openSale)
            };
    }

    private (string Label, StatusTone Tone) StatusOf(CustomerSaleRow sale) {
        // A replaced sale shows as Replaced whatever its settlement, and it skips the correction
        // check.
        if (sale.Facts.Replaced) {
            return (Localiser.Text(CustomerHistoryStringKeys.StatusReplaced), StatusTone.Neutral);
        }
        var corrects = sale.Facts.CorrectsNumber.Length > 0;
        // The correction label (Info tone) replaces only the Paid and OnCredit labels. Any
        // settlement value not listed here falls through to Voided with the Danger tone.
        return sale.Row.Settlement switch {
            SaleSettlement.Paid when corrects => (Localiser.Text(CustomerHistoryStringKeys.StatusCorrection), StatusTone.Info),
            SaleSettlement.Paid => (Localiser.Text(SalesHistoryStringKeys.StatusPaid), StatusTone.Positive),
            SaleSettlement.OnCredit when corrects => (Localiser.Text(CustomerHistoryStringKeys.StatusCorrection), StatusTone.Info),
            SaleSettlement.OnCredit => (Localiser.Text(SalesHistoryStringKeys.StatusOnCredit), StatusTone.Warn),
            SaleSettlement.PartlyRefunded => (Localiser.Text(SalesHistoryStringKeys.StatusPartlyRefunded), StatusTone.Neutral),
            SaleSettlement.Refunded => (Localiser.Text(SalesHistoryStringKeys.StatusRefunded), StatusTone.Danger),
            _ => (Localiser.Text(SalesHistoryStringKeys.StatusVoided), StatusTone.Danger)
        };
    }

    /// <summary>
    /// One line a row expands to — the product, what price it sold at,
    /// and its gross.
    /// </summary>
    private CustomerHistoryRow Item(Guid documentUid, SaleHistoryLine line) {
        var price = Formatter.AmountPlain(line.UnitPrice);
        // The quantity and the formatted unit price are passed to the localiser as named values.
        var detail = Localiser.Text(CustomerHistoryStringKeys.LineQuantityPrice,
            new Dictionary<string, string>(StringComparer.Ordinal) {
                ["quantity"] = Formatter.QuantityPlain(line.Quantity),
                ["price"] = price
            });
        // The spoken text joins the product name and the quantity-price detail. The line's gross
        // amount goes to its own column.
        return CustomerHistoryRow.ForLine(documentUid, line.ProductName, line.SerialNo, detail,
            Formatter.AmountPlain(line.Gross), string.Join(", ", line.ProductName, detail));
    }

    /// <summary>
    /// The named affordance "Open Sale <number>" — empty when there is no
    /// Sales screen to open.
    /// </summary>
    private string OpenName(string number) => openSale is null
        ? string.Empty
        : Localiser.Text(CustomerHistoryStringKeys.OpenNamed,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = number });
}
