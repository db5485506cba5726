using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Finance;

/// <summary>Which account, over which range. <see langword="null"/> range is the whole history.</summary>
public readonly record struct AccountStatementRequest(Guid AccountUid, DateRange? Range);

/// <summary>
/// One account's statement, for the detail page. Rows come from the store's own ledger read, and the
/// operation only decorates: the payslip names for the staff rows; where no name is known, the row
/// says only that it is a staff payment.
/// </summary>
public sealed class ViewAccountStatementOperation
    : GuardedOperation<AccountStatementRequest, IReadOnlyList<AccountMovement>>
{
    private readonly IMoneyAccounts source;
    private readonly IAccountLineNamer? namer;

    /// <param name="namer">
    /// How a staff-salary line gets its name. A line whose source no namer knows — or no namer at
    /// all — keeps the plain staff-payment label.
    /// </param>
    public ViewAccountStatementOperation(
        IMoneyAccounts source,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        IAccountLineNamer? namer = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(source);
        this.source = source;
        this.namer = namer;
    }

    protected override PermissionKey RequiredPermission => Permissions.FinanceView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Account;

    protected override async Task<IReadOnlyList<AccountMovement>> ExecuteAsync(
        UserActor actor,
        AccountStatementRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var lines = await source.MovementsAsync(request.AccountUid, request.Range, cancellationToken).ConfigureAwait(false);
        // A statement with no staff lines goes back exactly as the store returned it, and the
        // namer is never called.
        if (!lines.Any(line => line.IsStaffLine))
        {
            return lines;
        }

        // Keyed by source type and source id together, so two sources sharing an id stay apart.
        // TryAdd keeps the first name when the namer returns the same source twice.
        var named = new Dictionary<(int SourceType, Guid SourceUid), AccountLineName>();
        // Without PayView the namer is never asked, so every staff row falls through to the plain
        // staff-payment label.
        if (namer is not null && actor.Permissions.Has(Permissions.PayView))
        {
            // One round trip for the whole statement, not one per row.
            var wanted = lines.Where(line => line.IsStaffLine)
                .Select(line => new AccountLineRef(line.SourceType, line.SourceUid))
                .ToList();
            foreach (var name in await namer.NameAsync(actor, wanted, cancellationToken).ConfigureAwait(false))
            {
                named.TryAdd((name.SourceType, name.SourceUid), name);
            }
        }

        // Output keeps the store's row order and count; only staff rows are replaced.
        var decorated = new List<AccountMovement>(lines.Count);
        foreach (var line in lines)
        {
            if (!line.IsStaffLine)
            {
                decorated.Add(line);
                continue;
            }

            // A staff row the namer did not answer for gets the same plain label as when nothing
            // was asked.
            if (named.TryGetValue((line.SourceType, line.SourceUid), out var name))
            {
                // An empty document number from the namer marks the row as not linked to a
                // document.
                decorated.Add(line with
                {
                    Description = name.Subject,
                    DocumentNumber = name.DocumentNumber,
                    Subject = name.Subject,
                    PeriodFrom = name.From,
                    PeriodTo = name.To,
                    DocumentIsLinked = name.DocumentNumber.Length > 0,
                    PayslipUid = name.PayslipUid,
                });
            }
            else
            {
                // Named on the line itself, so every renderer shows one staff-payment word instead of
                // rebuilding it. Nothing displayable names the staffer.
                decorated.Add(line with { Description = string.Empty, DocumentNumber = string.Empty, Source = AccountMovementSource.StaffPayment });
            }
        }

        return decorated;
    }
}
