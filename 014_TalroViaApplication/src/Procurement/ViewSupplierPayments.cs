using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>One page of supplier payments, plus the who, how and in favour of where. Truncated is the honest flag: only the first page of the result comes back (see
/// <see cref="ISupplierPaymentRegister.Matching"/>); the tiles below are computed over the bills that were looked at, so they are as truthful a number as we have.</summary>
[EditionFeature(Feature.ProcurementCore)]
public sealed record SupplierPaymentsQuery(SupplierPaymentFilter Filter, DateOnly Today, DateTimeOffset AsOfUtc);

/// <summary>The three tiles above the payments list: what is owed and to how many suppliers, what was paid this month, and what falls due within the week.</summary>
[EditionFeature(Feature.ProcurementCore)]
public sealed record SupplierPaymentTiles(Money YouOwe, int OwedSuppliers, bool OwedTruncated, Money PaidThisMonth, int PaidCount, Money DueThisWeek, int DueBills);

/// <summary>The page of payment rows, whether more rows exist beyond it, and the tiles.</summary>
[EditionFeature(Feature.ProcurementCore)]
public sealed record SupplierPaymentsView(IReadOnlyList<SupplierPaymentRow> Rows, bool Truncated, SupplierPaymentTiles Tiles);

/// <summary>Page one of the supplier-payments screen into typed facts. Read-only. Two reads, not a join: the register says what was paid and who was given it; the bill ledger says
/// what each bill owes today – read over every bill, with a settled bill and a voided one (no longer payable) left out.</summary>
[EditionFeature(Feature.ProcurementCore)]
public sealed class ViewSupplierPaymentsOperation : GuardedOperation<SupplierPaymentsQuery, SupplierPaymentsView>
{
    /// <summary>The open-bill sweep behind the three tiles. Above any realistic open-bill count; it bounds the tile but does not hide the difference – the
    /// <see cref="SupplierPaymentTiles.OwedTruncated"/> flag says whether the number we are now showing is the whole of it.</summary>
    public const int OpenBillBound = 1000;

    /// <summary>The horizon the "due this week" tile looks ahead over.</summary>
    private static readonly TimeSpan DueWindow = TimeSpan.FromDays(7);

    private readonly ISupplierPaymentRegister register;
    private readonly IPurchaseBillStore bills;
    private readonly Currency currency;

    public ViewSupplierPaymentsOperation(ISupplierPaymentRegister register, IPurchaseBillStore bills, IAuditWriter audit, Currency currency, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(register);
        ArgumentNullException.ThrowIfNull(bills);
        ArgumentNullException.ThrowIfNull(audit);
        this.register = register;
        this.bills = bills;
        this.currency = currency;
    }

    protected override PermissionKey RequiredPermission => Permissions.PurchaseView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Bill;

    protected override Task<SupplierPaymentsView> ExecuteAsync(UserActor actor, SupplierPaymentsQuery request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // A null filter falls back to the default filter; the limit is then held to 1..200, so a
        // zero or negative limit still yields a page of one row.
        var filter = request.Filter ?? new SupplierPaymentFilter();
        var pageSize = Math.Clamp(filter.Limit, 1, 200);

        // Pull one past the page to learn, for free, whether there is more of it; the extra row does not reach the screen.
        var overFetched = register.Matching(filter with { Limit = pageSize + 1 });
        // With 200 rows asked for, 201 fetched means more exist; exactly 200 or fewer means this
        // is the last page.
        var truncated = overFetched.Count > pageSize;
        // The untruncated result is passed through as is; only a full over-fetch is copied down to
        // the page size.
        IReadOnlyList<SupplierPaymentRow> page = truncated ? [.. overFetched.Take(pageSize)] : overFetched;

        // "This month" runs from the first of the month to today. A later-dated payment lands in a future month and no tile.
        var monthStart = new DateOnly(request.Today.Year, request.Today.Month, 1);
        var paidThisMonth = register.PaidBetween(monthStart, request.Today);

        return Task.FromResult(new SupplierPaymentsView(page, truncated, TilesOver(request, paidThisMonth)));
    }

    /// <summary>The three tiles, each over the open bills. Bounded like every read over bills: <see cref="OpenBillBound"/> rather than the whole ledger, the flag saying what
    /// the bound left out. Suppliers are counted distinct, and only over the bounded set – a supplier we cannot fully see is not a supplier we get to tally fully.
    /// A bill without a due date counts as due.</summary>
    private SupplierPaymentTiles TilesOver(SupplierPaymentsQuery request, SupplierPaymentsPaid paid)
    {
        // One past the bound is read so that going over it can be told apart from landing exactly
        // on it.
        var openQuery = BillQuery.All(OpenBillBound + 1);
        var open = bills.Matching(openQuery, request.AsOfUtc);
        // This flag is the fetch count passing the bound, not whether the loop below stopped
        // early.
        var bounded = open.Count > OpenBillBound;

        var youOwe = Money.Zero(currency);
        var dueThisWeek = Money.Zero(currency);
        var dueBills = 0;
        var suppliers = new HashSet<Guid>();
        // The horizon is measured from the as-of instant, not from the start of today, so seven
        // days means exactly 168 hours ahead.
        var horizon = request.AsOfUtc + DueWindow;
        var considered = 0;

        foreach (var bill in open)
        {
            // Voided or settled bills are skipped before the count, so they never use up a slot
            // under the bound.
            if (bill.Status == BillStatus.Voided || !bill.Balance.IsOpen)
            {
                continue;
            }
            // At most OpenBillBound bills reach the tiles; the pre-increment means bill 1001 is
            // the first one dropped.
            if (++considered > OpenBillBound)
            {
                break;
            }
            youOwe += bill.Balance.Outstanding;
            // A set, so a supplier with several open bills is counted once.
            suppliers.Add(bill.Balance.SupplierUid);
            // A missing due date counts as due; an overdue date also lies before the horizon and
            // is included.
            if (bill.Balance.DueAtUtc is not { } due || due <= horizon)
            {
                dueThisWeek += bill.Balance.Outstanding;
                dueBills++;
            }
        }

        return new SupplierPaymentTiles(
            youOwe,
            suppliers.Count,
            bounded,
            paid.Total,
            paid.Count,
            dueThisWeek,
            dueBills);
    }
}
