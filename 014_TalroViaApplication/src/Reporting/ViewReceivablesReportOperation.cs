/*
 * Builds the debtor ageing report: after a permission check it reads open receivable documents and
 * each customer's credited amount, spreads that credit across the customer's bills through the
 * allocation planner, and ages the resulting balances into buckets as of the clock's effective
 * time. Bucket boundaries come from a delegate that is called each time a report is built. The
 * bucket sum is returned beside the ledger's own outstanding customer total, along with a count of
 * customers who still owe.
 */
using TalroVia.Application.Customers;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The receivables ledger and the debtor ageing — the same boundaries as
/// the payables report, because a Credit Note is a Payment Out.
/// </summary>
[EditionFeature(Feature.Reports)]
public sealed class ViewReceivablesReportOperation : FinancialReportOperation<PartyAgeingReport>
{
    private readonly IFinancialReportSuiteStore reports;
    private readonly IPartyLedgerStore ledger;
    /// <summary>
    /// Invoked on every report rather than once at construction, so each report uses whatever
    /// boundaries the delegate returns at that moment.
    /// </summary>
    private readonly Func<IReadOnlyList<int>> boundaries;
    private readonly IClock clock;
    private readonly Currency currency;

    /// <summary>Pure over the store and the clock.</summary>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>A locked cash-up never draws a report of live balances.</summary>
    protected override bool BlockedWhileLocked => true;

    /// <summary>The operation.</summary>
    public ViewReceivablesReportOperation(
        IFinancialReportSuiteStore reports,
        IPartyLedgerStore ledger,
        Func<IReadOnlyList<int>> boundaries,
        IClock clock,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        Currency currency)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(boundaries);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(audit);

        this.reports = reports;
        this.ledger = ledger;
        this.boundaries = boundaries;
        this.clock = clock;
        this.currency = currency;
    }

    /// <inheritdoc />
    protected override async Task<PartyAgeingReport> ExecuteAsync(
        UserActor actor, FinancialReportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // A refused actor gets a refusal naming the missing permission, and no store is read.
        if (!await PermittedAsync(actor, Permissions.CustomerViewBalance, cancellationToken).ConfigureAwait(false))
        {
            return PartyAgeingReport.Refused(Permissions.CustomerViewBalance);
        }

        // Read once so that every bill is aged against the same instant.
        var asOfUtc = clock.Effective;
        var (documents, credited, truncated) = reports.ReadOpenReceivables(request.Filter, request.EffectiveRowLimit);

        var creditedBy = new Dictionary<Guid, Money>();
        foreach (var position in credited)
        {
            // A second position for the same customer overwrites the first rather than adding to
            // it.
            creditedBy[position.CustomerUid] = position.Credited;
        }

        var rows = new List<BillBalance>(documents.Count);
        var parties = 0;

        // Credit is allocated per customer, so one customer's credit never reduces another
        // customer's bills.
        foreach (var buyer in documents.GroupBy(document => document.CustomerUid))
        {
            // Each document is projected with a paid amount of zero, and its due date, when
            // present, becomes midnight UTC of that day.
            var bills = buyer.Select(BalanceOf).ToList();
            // A customer with no credited entry gets zero, so their bills stay open for the full
            // charged amount.
            var priorReturns = creditedBy.GetValueOrDefault(buyer.Key, Money.Zero(currency));

            var plan = AllocationPlanner.OldestFirst(bills, priorReturns);
            var paidByBill = new Dictionary<Guid, Money>();
            foreach (var line in plan.Lines)
            {
                paidByBill[line.BillUid] = line.Amount;
            }

            var stillOpen = false;
            foreach (var bill in bills)
            {
                // Paid is taken only from the allocated credit; a bill the plan does not name
                // keeps zero paid.
                var remaining = bill with
                {
                    Paid = paidByBill.GetValueOrDefault(bill.BillUid, Money.Zero(currency)),
                };
                // One open bill is enough to count the customer, and they are counted once however
                // many bills stay open.
                stillOpen |= remaining.IsOpen;
                // Closed bills are added as well, so it is the bucketing step that decides what
                // they contribute.
                rows.Add(remaining);
            }

            if (stillOpen)
            {
                parties++;
            }
        }

        var buckets = BucketsOf(rows, asOfUtc);

        // Starting from zero in the report currency keeps the sum valid when there are no buckets.
        var total = Money.Zero(currency);
        foreach (var bucket in buckets)
        {
            total += bucket.Total;
        }

        // The bucket total and the ledger outstanding total are reported side by side, so a
        // difference between them remains visible to the reader.
        return new PartyAgeingReport(
            FinancialReportVerdict.Reported,
            Permissions.ReportViewFinancial,
            asOfUtc,
            buckets,
            total,
            ledger.OutstandingTotal(PartyKind.Customer),
            truncated)
        {
            Parties = parties,
        };
    }

    /// <summary>The ageing buckets the calendar defines.</summary>
    private IReadOnlyList<AgeingBucket> BucketsOf(IReadOnlyList<BillBalance> debts, DateTimeOffset asOfUtc) =>
        PayablesAgeing.Of(debts, boundaries(), asOfUtc, currency);

    /// <summary>The projection the allocation planner expects.</summary>
    private BillBalance BalanceOf(ReceivableDocument document) => new(
        document.EntryUid,
        document.CustomerUid,
        string.Empty,
        string.Empty,
        document.Charged,
        Money.Zero(currency),
        document.RecordedOn,
        document.DueDate is { } due
            ? new DateTimeOffset(due.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc))
            : null,
        null);
}
