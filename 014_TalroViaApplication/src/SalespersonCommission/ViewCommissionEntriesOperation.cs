/*
 * Reads one staff member's commission ledger lines between two dates, capped at RowLimit rows. The
 * overrides give PayReadOperation the pay-view permission, the lock blocking and the audit entity
 * and reason it works with, while ReadAsync does the lookup. An unknown staff id yields an
 * UnknownPerson verdict with no data; otherwise the reader is asked for the lines and the result
 * is marked Read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.SalespersonCommission;

/// <summary>
/// One person's commission ledger lines over a date range.
/// </summary>
[EditionFeature(Feature.SalespersonCommission)]
public sealed class ViewCommissionEntriesOperation : PayReadOperation<CommissionEntriesRequest, CommissionEntries>
{
    /// <summary>
    /// The most rows returned per request; the reader is always asked for one more than this.
    /// </summary>
    public const int RowLimit = 200;

    private readonly ICommissionOverviewReader reader;
    private readonly IUserStore users;

    public ViewCommissionEntriesOperation(
        ICommissionOverviewReader reader,
        IUserStore users,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(users);

        this.reader = reader;
        this.users = users;
    }

    protected override PermissionKey RequiredPermission => Permissions.PayView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override string SensitiveReason => "commission-entries";

    protected override Guid? SensitiveEntity(CommissionEntriesRequest request) => request.StaffUid;

    protected override Task<PayView<CommissionEntries>> ReadAsync(UserActor actor, CommissionEntriesRequest request, CancellationToken cancellationToken)
    {
        // Gone or never was — an unknown person.
        var person = users.Find(request.StaffUid);
        if (person is null)
        {
            return Task.FromResult(new PayView<CommissionEntries>(PayReadVerdict.UnknownPerson, null));
        }

        // A reversed range is swapped rather than refused, so a From later than To still reads the
        // days between them.
        DateOnly from = request.From <= request.To ? request.From : request.To;
        DateOnly to = request.From <= request.To ? request.To : request.From;

        // RowLimit is the rows that may be shown; one more is asked for, purely to find out
        // whether there was anything behind them.
        var fetched = reader.Entries(request.StaffUid, from, to, RowLimit + 1);
        // With 201 lines fetched, hasMore is true and only the first 200 are kept; with 200 or
        // fewer, the fetched list is passed on as it is.
        bool hasMore = fetched.Count > RowLimit;

        IReadOnlyList<CommissionEntryLine> rows = hasMore ? [.. fetched.Take(RowLimit)] : fetched;

        return Task.FromResult(new PayView<CommissionEntries>(
            PayReadVerdict.Read,
            new CommissionEntries(request.StaffUid, SalespersonNames.Of(person), rows, hasMore)));
    }
}
