/*
 * Turns a customer's device history into rows for a paged history tab. ReadAsync asks the guarded
 * devices operation for 25 rows at a time and returns a function that maps the result into page
 * data. That function also stores the sales-narrowed flag, which EmptyStateFor later reads, so the
 * empty-state heading follows the most recently mapped page. Rows are flat and never expand. They
 * can be opened only when a callback was supplied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Customers;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Every device this customer bought, sold to the shop, or returned.
/// Available only in editions that carry purchases and trade-in.
/// </summary>
[EditionFeature(Feature.PurchasesAndTradeIn)]
public sealed class CustomerHistoryDevicesTab : CustomerHistoryTab
{
    private readonly ViewCustomerDevicesOperation devices;
    /// <summary>
    /// Optional. When null, rows are built without an open action and OpenDocument returns false.
    /// </summary>
    private readonly Func<Guid, bool>? openDevice;

    // Whether the sales side of the query ran out of budget. Set when a
    // page is mapped and read when the empty state is worded.
    private bool salesNarrowed;

    /// <summary>Opens a tab reading through its query.</summary>
    public CustomerHistoryDevicesTab(
        ILocaliser localiser,
        IValueFormatter formatter,
        IActorSource actors,
        INotifier notifier,
        ViewCustomerDevicesOperation devices,
        Func<Guid, bool>? openDevice)
        : base(CustomerHistoryTabs.Devices, localiser, formatter, actors, notifier)
    {
        ArgumentNullException.ThrowIfNull(devices);
        this.devices = devices;
        this.openDevice = openDevice;
        // Called last, so both fields are already assigned for anything it reaches in this class.
        Resolve();
    }

    public override string SearchPlaceholder => Localiser.Text(CustomerHistoryStringKeys.SearchDevices);

    public override string Title => Localiser.Text(CustomerHistoryStringKeys.TabDevices);

    protected override async Task<Func<CustomerHistoryPageData>?> ReadAsync(
        UserActor actor,
        CustomerHistoryContext context,
        int page,
        CancellationToken cancellationToken)
    {
        // Pages are zero-based with a fixed size of 25. For example, page 2 skips 50 rows and asks
        // for the next 25.
        CustomerDevicesQuery query = new(
            context.CustomerUid,
            context.SupplierUid,
            context.From,
            context.To,
            context.Text,
            page * 25,
            25);
        GuardedOutcome<CustomerDevicesPage> outcome = await devices
            .InvokeAsync(actor, query, cancellationToken)
            .ConfigureAwait(false);
        // Any verdict other than Executed, or a missing result, yields null, so no page data is
        // produced.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is null)
        {
            return null;
        }

        CustomerDevicesPage read = outcome.Result;
        // The flag and the rows are set only when this function runs, not when the query returns.
        return () =>
        {
            salesNarrowed = read.SalesNarrowed;
            List<CustomerHistoryRow> rows = [];
            rows.AddRange(read.Rows.Select(Row));
            // The notice stays empty unless the sales side ran out of budget.
            string notice = read.SalesNarrowed
                ? Localiser.Text(CustomerHistoryStringKeys.NoticeDevicesNarrowed)
                : string.Empty;
            return new CustomerHistoryPageData(rows, read.TotalMatches, notice);
        };
    }

    protected override Task<Func<IReadOnlyList<CustomerHistoryRow>>?> ReadItemsAsync(
        UserActor actor,
        CustomerHistoryRow document,
        CancellationToken cancellationToken)
    {
        // Flat list: a row already is one line of one document. Nothing to expand.
        _ = actor;
        _ = document;
        _ = cancellationToken;
        // Null means there is no item list to show under a row.
        return Task.FromResult<Func<IReadOnlyList<CustomerHistoryRow>>?>(null);
    }

    /// <summary>
    /// Comparing with true turns a missing callback, whose invocation gives null, into false.
    /// </summary>
    protected override bool OpenDocument(Guid documentUid) =>
        openDevice?.Invoke(documentUid) == true;

    protected override void ResolveWords(Dictionary<string, string> words)
    {
        // The "items" column holds the product. The "number" column holds the document number and
        // "total" holds the amount.
        words["items"] = Localiser.Text(CustomerHistoryStringKeys.ColumnDevice);
        words["code"] = Localiser.Text(CustomerHistoryStringKeys.ColumnCode);
        words["detail"] = Localiser.Text(CustomerHistoryStringKeys.ColumnWhatHappened);
        words["number"] = Localiser.Text(CustomerHistoryStringKeys.ColumnDocument);
        words["total"] = Localiser.Text(CustomerHistoryStringKeys.ColumnAmount);
        Footnote = Localiser.Text(CustomerHistoryStringKeys.Footnote);
    }

    protected override string CaptionFor(int total) =>
        Localiser.Plural(
            CustomerHistoryStringKeys.CaptionDevices,
            total,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(total) });

    /// <summary>
    /// The heading depends on the last mapped page. Before any page has been mapped the flag is
    /// false and the plain heading is used.
    /// </summary>
    protected override (string Heading, string Body) EmptyStateFor(string name)
    {
        string heading = salesNarrowed
            ? Localiser.Text(
                CustomerHistoryStringKeys.EmptyDevicesNarrowedHeading,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = name })
            : Localiser.Text(
                CustomerHistoryStringKeys.EmptyDevicesHeading,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = name });
        return (heading, Localiser.Text(CustomerHistoryStringKeys.EmptyDevicesText));
    }

    /// <summary>
    /// Direction is worded from the customer's side: SoldToThem reads as bought and BoughtFromThem
    /// reads as sold. Any other value, including one added later, falls to returned. For the
    /// status, a voided device shows as voided even when it is also a trade-in.
    /// </summary>
    private CustomerHistoryRow Row(CustomerDeviceRow device)
    {
        (string doing, StatusTone directionTone) = device.Direction switch
        {
            CustomerDeviceDirection.SoldToThem => (
                Localiser.Text(CustomerHistoryStringKeys.DirectionBought),
                StatusTone.Info),
            CustomerDeviceDirection.BoughtFromThem => (
                Localiser.Text(CustomerHistoryStringKeys.DirectionSold),
                StatusTone.Positive),
            _ => (
                Localiser.Text(CustomerHistoryStringKeys.DirectionReturned),
                StatusTone.Neutral),
        };

        (string state, StatusTone stateTone) = device.Voided
            ? (Localiser.Text(SalesHistoryStringKeys.StatusVoided), StatusTone.Danger)
            : device.TradeIn
                ? (Localiser.Text(CustomerHistoryStringKeys.StatusTradeIn), StatusTone.Info)
                : (string.Empty, StatusTone.Neutral);

        // Rows are keyed by serial, not by document, so OpenDocument hands the serial to the
        // callback. The combined text joins product, code, direction word and document number with
        // commas. The open label names the device code, and a missing amount leaves the total
        // blank.
        return CustomerHistoryRow.ForDocument(
            device.SerialUid,
            device.DocumentNumber,
            Formatter.BusinessDate(device.Day),
            string.Empty,
            device.Product,
            string.Join(", ", [device.Product, device.Code, doing, device.DocumentNumber]),
            canOpen: openDevice is not null,
            openName: openDevice is null
                ? string.Empty
                : Localiser.Text(
                    CustomerHistoryStringKeys.OpenNamed,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = device.Code }),
            isExpandable: false,
            code: device.Code,
            detail: doing,
            detailTone: directionTone,
            total: device.Amount is { } amount ? Formatter.AmountPlain(amount) : string.Empty,
            status: state,
            statusTone: stateTone) with
        { OpenText = OpenWord(openDevice) };
    }
}
