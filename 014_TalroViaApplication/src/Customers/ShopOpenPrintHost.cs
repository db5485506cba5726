/*
 * Serves one page of the customer book through a permission-guarded operation, narrowing both the
 * request and the reply to what the edition and the actor's permissions allow. The records here
 * carry the rows, match and tab counts, optional owed totals, and flags saying what was withheld.
 * ExecuteAsync normalizes the search, reads the page from the store, blanks phones when needed,
 * and reads totals only when balances may be shown.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

public sealed record CustomerBookEntry(
    Guid Uid,
    string Code,
    string Name,
    string NameUrdu,
    string Phone,
    Guid? GroupUid,
    bool IsWalkIn,
    bool IsArchived,
    bool IsCreditBlocked,
    LedgerBalance? Balance,
    DateTimeOffset? LastEntryAtUtc);

public sealed record CustomerBookCounts(int All, int OweYou, int YouOwe);

public sealed record CustomerBookTotals(
    Money OwedToShop,
    int CustomersOwing,
    Money ShopOwes,
    int CustomersOwed);

public sealed record CustomerBookPage(
    IReadOnlyList<CustomerBookEntry> Rows,
    int TotalMatches,
    CustomerBookCounts Counts);

/// <summary>
/// BalancesShown and PhonesWithheld echo the decisions made in ExecuteAsync, so a caller can tell
/// withheld data from data that is simply empty.
/// </summary>
public sealed record CustomerBookResult(
    CustomerBookPage Page,
    CustomerBookTotals? Totals,
    bool BalancesShown,
    bool PhonesWithheld);

/// <summary>
/// Reads one page of the customer book, together with the owed totals
/// when balances may be shown.
/// </summary>
public sealed class CustomerBookQuery : GuardedOperation<CustomerBookSearch, CustomerBookResult>
{
    private readonly ICustomerBookStore store;

    public CustomerBookQuery(
        ICustomerBookStore store,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid) : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(store, "store");
        this.store = store;
    }

    protected override PermissionKey RequiredPermission => Permissions.CustomerView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override Task<CustomerBookResult> ExecuteAsync(
        UserActor actor,
        CustomerBookSearch request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor, "actor");
        ArgumentNullException.ThrowIfNull(request, "request");

        // Balance-based filtering and ordering are gated here, on the
        // server. Callers can request anything; what they receive is filtered.
        bool showBalances = EditionFeatures.Has(Feature.BalanceVisibility)
                            && actor.Permissions.Has(Permissions.CustomerViewBalance);
        bool showPiiPhone = actor.Permissions.Has(Permissions.CustomerViewPii);

        // Without balance visibility, the filter falls back to All and the order to Name.
        // Descending survives only if the requested order was already Name, so Balance descending
        // becomes Name ascending. Limit is clamped to 1..200 (0 becomes 1, 500 becomes 200), a
        // negative offset becomes 0, and a null term becomes empty.
        var clamped = request with
        {
            Term = request.Term ?? string.Empty,
            Filter = showBalances ? request.Filter : CustomerBookFilter.All,
            Order = showBalances ? request.Order : CustomerBookOrder.Name,
            Descending = showBalances || request.Order == CustomerBookOrder.Name
                ? request.Descending
                : false,
            Limit = Math.Clamp(request.Limit, 1, 200),
            Offset = Math.Max(0, request.Offset),
        };

        // Cancellation is checked only once, before the synchronous store read.
        cancellationToken.ThrowIfCancellationRequested();
        CustomerBookPage page = store.Read(clamped, showBalances);

        // Without the personal-data permission no phone number leaves this query.
        if (!showPiiPhone)
        {
            // Each row is replaced with a record copy whose phone is empty, so the store's row
            // instances are never altered.
            var stripped = new List<CustomerBookEntry>();
            foreach (var row in page.Rows)
            {
                stripped.Add(row with { Phone = string.Empty });
            }
            page = page with { Rows = [.. stripped] };
        }

        // Totals takes no search arguments, so it does not depend on the term, filter or paging
        // used for the page.
        CustomerBookTotals? totals = showBalances ? store.Totals() : null;
        var result = new CustomerBookResult(page, totals, showBalances, !showPiiPhone);
        // All work is synchronous, so an already-completed task is returned.
        return Task.FromResult(result);
    }
}
