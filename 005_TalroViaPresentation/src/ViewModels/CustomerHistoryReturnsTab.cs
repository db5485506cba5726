/*
 * Supplies the Returns tab of a customer's history. It pages the customer's return receipts
 * through a guarded operation and turns each receipt into a document row with localised status,
 * settlement and account columns. A receipt's lines are loaded on demand through a detail query.
 * Both reads hand back a deferred builder rather than rows, or null when the guard does not
 * execute or gives no result. Opening a receipt is handed to an optional callback, and its
 * presence decides whether rows are openable at all.
 */
using TalroVia.Application.Customers;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The customer's return receipts — the same window the Returns history screen reads.</summary>
public sealed class CustomerHistoryReturnsTab : CustomerHistoryTab
{
    private readonly ViewCustomerReturnsOperation returns;
    private readonly ReturnDetailQuery details;
    /// <summary>
    /// When this is null, every row is built as not openable with an empty open label, and
    /// OpenDocument reports false.
    /// </summary>
    private readonly Func<Guid, bool>? openReturn;

    public CustomerHistoryReturnsTab(
        ILocaliser localiser,
        IValueFormatter formatter,
        IActorSource actors,
        INotifier notifier,
        ViewCustomerReturnsOperation returns,
        ReturnDetailQuery details,
        Func<Guid, bool>? openReturn)
        : base(CustomerHistoryTabs.Returns, localiser, formatter, actors, notifier)
    {
        ArgumentNullException.ThrowIfNull(returns);
        ArgumentNullException.ThrowIfNull(details);
        this.returns = returns;
        this.details = details;
        this.openReturn = openReturn;
        Resolve();
    }

    /// <inheritdoc />
    public override string SearchPlaceholder =>
        Localiser.Text(CustomerHistoryStringKeys.SearchReturns);

    /// <inheritdoc />
    public override string Title => Localiser.Text(CustomerHistoryStringKeys.TabReturns);

    /// <inheritdoc />
    protected override async Task<Func<CustomerHistoryPageData>?> ReadAsync(
        UserActor actor,
        CustomerHistoryContext context,
        int page,
        CancellationToken cancellationToken)
    {
        const int pageSize = 25;
        // The page number is zero-based and becomes a row offset; for example, page 2 skips 2 × 25
        // = 50 receipts and asks for the next 25.
        CustomerHistoryQuery query = new(
            context.CustomerUid, context.From, context.To, context.Text, page * pageSize, pageSize);
        GuardedOutcome<CustomerReturnsPage> outcome =
            await returns.InvokeAsync(actor, query, cancellationToken).ConfigureAwait(false);
        // Any verdict other than Executed, or an executed call with no result, gives null rather
        // than an empty page, so callers can tell a refused or failed read from a customer with no
        // returns.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is null)
        {
            return null;
        }

        CustomerReturnsPage read = outcome.Result;
        // The delegate captures the page already read and builds the row list only when invoked.
        return () => new CustomerHistoryPageData(
            new List<CustomerHistoryRow>(read.Rows.Select(Document)), read.TotalMatches, NoticeOf(read));
    }

    /// <inheritdoc />
    protected override async Task<Func<IReadOnlyList<CustomerHistoryRow>>?> ReadItemsAsync(
        UserActor actor, CustomerHistoryRow document, CancellationToken cancellationToken)
    {
        GuardedOutcome<ReturnHistoryDetail> outcome =
            await details.InvokeAsync(actor, document.Uid, cancellationToken).ConfigureAwait(false);
        // The property pattern checks for null and binds the detail to read in one step.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } read)
        {
            return null;
        }

        // Each line row carries the parent receipt's Uid, so line rows can be tied back to the
        // document they were expanded from.
        return () => new List<CustomerHistoryRow>(
            read.Lines.Select(line => Item(document.Uid, line)));
    }

    /// <inheritdoc />
    protected override bool OpenDocument(Guid documentUid) => openReturn?.Invoke(documentUid) ?? false;

    /// <inheritdoc />
    protected override void ResolveWords(Dictionary<string, string> words)
    {
        // The Returns screen's own columns.
        words["number"] = Localiser.Text(CustomerHistoryStringKeys.ColumnReturn);
        // The generic column keys "detail", "second" and "third" carry the against, handed-back
        // and to-account headings on this tab.
        words["detail"] = Localiser.Text(CustomerHistoryStringKeys.ColumnAgainst);
        words["second"] = Localiser.Text(CustomerHistoryStringKeys.ColumnHandedBack);
        words["third"] = Localiser.Text(CustomerHistoryStringKeys.ColumnToAccount);
        Footnote = Localiser.Text(CustomerHistoryStringKeys.Footnote);
    }

    /// <inheritdoc />
    protected override string CaptionFor(int total) =>
        Localiser.Plural(CustomerHistoryStringKeys.CaptionReturns, total,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(total) });

    /// <inheritdoc />
    protected override (string Heading, string Body) EmptyStateFor(string name) => (
        Localiser.Text(CustomerHistoryStringKeys.EmptyReturnsHeading,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = name }),
        Localiser.Text(CustomerHistoryStringKeys.EmptyReturnsText));

    private string NoticeOf(CustomerReturnsPage read)
    {
        string narrowed = read.NarrowedToOwn ? Localiser.Text(ReturnHistoryStringKeys.Narrowed) : string.Empty;
        string windowed = read.WindowStart is not null ? Localiser.Text(ReturnHistoryStringKeys.Window) : string.Empty;
        // The two notices are joined with a space only when both are present; if one is present it
        // stands alone, and if neither is, the result is empty.
        return narrowed.Length > 0 && windowed.Length > 0 ? $"{narrowed} {windowed}" : narrowed + windowed;
    }

    private CustomerHistoryRow Document(CustomerReturnRow read)
    {
        ReturnHistoryRow row = read.Row;
        CustomerReturnItems items = read.Items;
        // With LineCount 3 this shows the first item plus a count of 2 for the rest; with a count
        // of 1 or 0 it shows FirstItem alone.
        string lines = items.LineCount > 1
            ? Localiser.Text(CustomerHistoryStringKeys.ItemsMore,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["first"] = items.FirstItem,
                    ["count"] = Formatter.Count(items.LineCount - 1),
                })
            : items.FirstItem;
        // Handed to the customer with no invoice: the same quiet "No receipt" the detail column shows.
        bool noReceipt = row.WithoutInvoice;
        // The against column shows the localised no-receipt pill instead of a sale number when the
        // return was made without an invoice.
        string against = noReceipt ? Localiser.Text(CustomerHistoryStringKeys.PillNoReceipt) : row.SaleNumber;
        // Each settlement part renders as its method name followed by its amount, with parts
        // joined by commas; an empty settlement gives an empty string.
        string took = string.Join(", ", row.Settlement.Select(each => $"{each.MethodName} {Formatter.AmountPlain(each.Amount)}"));
        // A zero or negative account reduction leaves the to-account column blank rather than
        // showing a zero amount.
        string toAccount = row.AccountReduction.ScaledUnits > 0
            ? Formatter.AmountPlain(row.AccountReduction) : string.Empty;
        (string status, StatusTone tone) = StatusOf(row);
        string value = Formatter.AmountPlain(row.Total);
        // The sixth argument joins number, against, lines, value and status into one
        // comma-separated text. The openable flag and the named open label both follow whether a
        // callback was given, and rows report items only when LineCount is above zero. The with
        // expression sets OpenText after the row is built.
        return CustomerHistoryRow.ForDocument(
            row.Uid,
            row.Number,
            Formatter.BusinessDate(row.BusinessDay),
            Formatter.TimeOf(row.OccurredAtUtc),
            lines,
            string.Join(", ", row.Number, against, lines, value, status),
            openReturn is not null,
            openReturn is null
                ? string.Empty
                : Localiser.Text(CustomerHistoryStringKeys.OpenNamed,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = row.Number }),
            items.LineCount > 0,
            string.Empty,
            string.Empty,
            StatusTone.Neutral,
            against,
            noReceipt,
            StatusTone.Neutral,
            value,
            took,
            toAccount,
            status,
            tone) with { OpenText = OpenWord(openReturn) };
    }

    /// <summary>
    /// Arms are tried in order, so Replaced and Voided win regardless of outcome; only other
    /// statuses look at Outcome, where Exchange gets the Info tone and anything else reads as a
    /// neutral Refund.
    /// </summary>
    private (string Status, StatusTone Tone) StatusOf(ReturnHistoryRow row) => row.Status switch
    {
        ReturnStatusKind.Replaced => (Localiser.Text(ReturnHistoryStringKeys.StatusReplaced), StatusTone.Neutral),
        ReturnStatusKind.Voided => (Localiser.Text(ReturnHistoryStringKeys.StatusVoided), StatusTone.Danger),
        _ when row.Outcome == ReturnOutcomeKind.Exchange =>
            (Localiser.Text(ReturnHistoryStringKeys.Exchange), StatusTone.Info),
        _ => (Localiser.Text(ReturnHistoryStringKeys.Refund), StatusTone.Neutral),
    };

    private CustomerHistoryRow Item(Guid documentUid, ReturnHistoryLine read)
    {
        // The same quantity-times-price text fills its own column and is reused in the joined text
        // passed as the last argument.
        string qtyTimes = Localiser.Text(CustomerHistoryStringKeys.LineQuantityPrice,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["quantity"] = Formatter.QuantityPlain(read.Line.Quantity),
                ["price"] = Formatter.AmountPlain(read.Line.UnitPrice),
            });
        return CustomerHistoryRow.ForLine(
            documentUid,
            read.Line.ProductName,
            read.Serial,
            qtyTimes,
            Formatter.AmountPlain(read.Line.Gross),
            string.Join(", ", read.Line.ProductName, qtyTimes));
    }
}
