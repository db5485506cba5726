using TalroVia.Application.Parties;
using TalroVia.Application.Security;
using TalroVia.Application.Sales;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Customers;

/// <summary>
/// Pages the Sales tab of a customer's history
/// ("sales most recent first").
///
/// <para>It delegates the listing to <see cref="SaleListQuery"/> — the same shape,
/// the same clamping to the holder's own work, the same defences — because this
/// tab is a different presentation of exactly those rows.</para>
///
/// <para><b>What this adds is narrow, and reads.</b> It asks the list for the
/// sales carrying the customer's uid (<see cref="SaleSearch.CustomerPartyUid"/>)
/// and adds the per-row facts of this tab. It never re-implements a filter or a
/// clamp: a refused policy is the verdict SaleListQuery chose.</para>
/// </summary>
public sealed class ViewCustomerSalesOperation(
    SaleListQuery list,
    ICustomerHistoryReads reads,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid) : GuardedOperation<CustomerHistoryQuery, CustomerSalesPage>(audit, branchUid, registerUid, null)
{
    /// <summary>
    /// Delegating to the shared list query means its clamp and refusal come through unchanged; this
    /// operation never widens them.
    /// </summary>
    private readonly SaleListQuery list = list ?? throw new ArgumentNullException(nameof(list));
    private readonly ICustomerHistoryReads reads = reads ?? throw new ArgumentNullException(nameof(reads));

    /// <summary>
    /// Only own-sales viewing is required here; whether the rows widen to all terminals is decided
    /// inside the list query.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.SalesViewOwn;

    // A query. Never writes, never originates.
    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Sale;

    protected override async Task<CustomerSalesPage> ExecuteAsync(
        UserActor actor,
        CustomerHistoryQuery request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // The walk-in's bills are everyone's and named to none — there
        // is no individual history to show — and there is no customer to credit.
        // No sale lists that honestly credit this customer: say nothing rather
        // than page at a uid nothing carries.
        if (request.CustomerUid == Guid.Empty || request.CustomerUid == CustomerSeeding.WalkInUid)
            return CustomerSalesPage.Empty;

        // The trimmed text goes in Text; blank or whitespace text searches no fields at all.
        var text = (request.Text ?? string.Empty).Trim();

        // The limit is kept in 1..200, so 0 asks for one row and 500 for 200; a negative offset
        // starts at the first row.
        var search = new SaleSearch(
            CustomerUid: request.CustomerUid,
            FromBusinessDay: request.From,
            ToBusinessDay: request.To,
            Limit: System.Math.Clamp(request.Limit, 1, 200),
            Text: text,
            TextFields: text.Length == 0
                ? SaleTextFields.None
                : SaleTextFields.Number | SaleTextFields.Customer | SaleTextFields.Product | SaleTextFields.Sku,
            Offset: System.Math.Max(0, request.Offset));

        // The actor is passed through, so the list query runs its own guard and may refuse even
        // after this one admitted the call.
        var outcome = await list.InvokeAsync(actor, search, cancellationToken).ConfigureAwait(false);

        // A refusal returns before anything below reads the result.
        if (outcome.Verdict != GuardVerdict.Executed)
            return CustomerSalesPage.Empty;

        // Reached only on an executed verdict, where the result is present.
        var result = outcome.Result!;

        // Checked after the list returns so a cancelled call skips the per-row facts fetch.
        cancellationToken.ThrowIfCancellationRequested();

        // The per-row extras — product names, deposit remaining, payment state —
        // one fetch for the page, and uid-keyed throughout.
        var facts = reads.SaleFacts(result.Page.Rows.Select(static row => row.Summary.Uid).ToList());

        // Rows keep the list's order; a row whose facts were not returned still appears, filled in
        // by Unknown.
        var rows = result.Page.Rows
            .Select(row => new CustomerSaleRow(
                row,
                facts.TryGetValue(row.Summary.Uid, out var found) ? found : Unknown(row)))
            .ToList();

        // The total and both provenance facts come from the list query unchanged, so paging and
        // the narrowed notice match the shared list.
        return new CustomerSalesPage(rows, result.Page.TotalMatches, result.NarrowedToOwn, result.WindowStart);
    }

    /// <summary>
    /// Facts this operation could not read for a row. A sale is never left
    /// without its figures: its line count, no deposit and no product names.
    /// </summary>
    private static CustomerSaleFacts Unknown(SaleListRow row) =>
        new(FirstItem: string.Empty,
            LineCount: row.Summary.LineCount,
            OnAccount: Money.Zero(row.Summary.Total.Currency),
            Replaced: false,
            CorrectsNumber: string.Empty);
}
