using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using System.Globalization;

namespace TalroVia.Application.Customers;

/// <summary>
/// One page of the ageing report: Offset is where this page starts, and the totals and tiles cover
/// every matching row, not just this page.
/// </summary>
[EditionFeature(Feature.Reports)]
public sealed record ReceivablesAgeing(
    ReceivablesView View,
    IReadOnlyList<ReceivableRow> Rows,
    ReceivablesTotal Total,
    ReceivablesTiles Tiles,
    int Offset);

/// <summary>
/// Who owes the business money, split by how overdue it is: one page of rows, the total over
/// &lt;c&gt;Total.Count&lt;/c&gt; matching rows, and the tiles. Serving it writes one audit row — the
/// search text is never on it, only whether there was one.
/// </summary>
[EditionFeature(Feature.Reports)]
public sealed class ReceivablesAgeingQuery : GuardedOperation<ReceivablesAgeingRequest, ReceivablesAgeing>
{
    /// <summary>
    /// Upper bound for one page; larger requests are clamped to this.
    /// </summary>
    public const int MaximumPageSize = 200;

    private readonly IReceivablesAgeingStore store;

    public ReceivablesAgeingQuery(
        IReceivablesAgeingStore store,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(store);
        this.store = store;
    }

    protected override PermissionKey RequiredPermission => Permissions.CustomerViewBalance;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.PartyLedgerEntry;

    protected override async Task<ReceivablesAgeing> ExecuteAsync(
        UserActor actor, ReceivablesAgeingRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Bound the request before the store sees it: a null search becomes empty, a negative
        // offset becomes 0, and page size is clamped to 1..200, so 0 gives 1 and 500 gives 200.
        var bounded = request with { Search = request.Search ?? string.Empty, Offset = Math.Max(0, request.Offset), PageSize = Math.Clamp(request.PageSize, 1, MaximumPageSize) };
        var page = store.Read(bounded);

        // The audit text records only whether a non-blank search was used, never the search
        // itself; a search of spaces counts as none.
        await AuditAsync(actor, AuditAction.CustomerLedgerViewed, AuditEntityType.PartyLedgerEntry, entityUid: null,
            AuditValue.Absent,
            AuditValue.FromText(string.Create(CultureInfo.InvariantCulture,
                $"receivables {bounded.View}: {page.Rows.Count} of {page.Total.Count} from {page.Offset}{(bounded.Search.Trim().Length > 0 ? " searched" : string.Empty)}")),
            cancellationToken).ConfigureAwait(false);

        return page;
    }
}
