using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Read one serial unit's identity, stock history, and (where the unit
/// has a recorded sale) that sale's facts and warranty window — the
/// "IMEI → sold-to customer, sale date, warranty window" lookup.
/// </summary>
/// <remarks>
/// <para>
/// <b>Read-only, so it writes nothing.</b> It inherits
/// <see cref="GuardedOperation"/> — the
/// <see cref="Permissions.InventoryView"/> / signed-in /
/// branch-membership gates — and nothing more.
/// </para>
/// <para>
/// The exact code comes in (trimmed), the exact unit comes back with
/// its ledger rows, and a miss is an ordinary answer
/// (<see langword="null" />), not an error to throw. A malformed code is
/// handed to <see cref="ISerialStore"/> untouched.
/// </para>
/// <para>
/// <b>The warranty window is joined in, not copied onto the row.</b>
/// It is read from the recorded sale's facts, and exists only when the
/// unit carries a sold sale line.
/// </para>
/// <para>
/// <b>A viewer without <see cref="Permissions.ProductViewCost"/> gets the
/// row and the history with the cost blanked — not a refusal of the
/// whole lookup</b>, which must keep working for a cashier identifying
/// a handset. A blanked cost is no price at all, never a zero one.
/// </para>
/// </remarks>
[EditionFeature(Feature.GeneralProduct)]
public sealed class ViewSerialUnitHistoryOperation :
    GuardedOperation<string, SerialUnitHistory?>
{
    private readonly ISerialStore serials;
    private readonly ISerialListSource rows;
    private readonly ISerialSaleLookup sales;
    private readonly IStockLedgerQuery ledger;
    private readonly IStockNameDirectory names;

    public ViewSerialUnitHistoryOperation(
        ISerialStore serials,
        ISerialListSource rows,
        ISerialSaleLookup sales,
        IStockLedgerQuery ledger,
        IStockNameDirectory names,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid) : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(serials);
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(names);
        this.serials = serials;
        this.rows = rows;
        this.sales = sales;
        this.ledger = ledger;
        this.names = names;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.InventoryView;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Serial;

    /// <inheritdoc />
    /// <remarks>
    /// An empty or unmatched code is <see langword="null" />
    /// — an answer, not a refusal (see the class summary). The ledger is
    /// read for <i>this one unit</i> alone.
    /// </remarks>
    protected override Task<SerialUnitHistory?> ExecuteAsync(
        UserActor actor,
        string? request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var code = (request ?? string.Empty).Trim();
        if (code.Length == 0)
        {
            return Task.FromResult<SerialUnitHistory?>(null);
        }

        // The code is looked up in the store exactly as trimmed; whatever normalising or matching
        // rule applies lives there, not here.
        var row = serials.FindByCode(code);
        if (row is null)
        {
            return Task.FromResult<SerialUnitHistory?>(null);
        }

        // A code can resolve to a unit uid with no list row behind it; that is treated the same as
        // an unknown code, so the caller never sees half a result.
        var unit = rows.Find(row.Uid);
        if (unit is null)
        {
            return Task.FromResult<SerialUnitHistory?>(null);
        }

        var canSeeCost = actor.Permissions.Has(Permissions.ProductViewCost);
        // Ledger rows are read by serial uid only, so the history holds this unit's movements and
        // no other unit of the same product. Each row is paired with a null quantity before
        // naming.
        var entries = ledger.Read(new StockLedgerQuery(SerialUid: row.Uid))
            .Select(static entry => (entry, (Quantity?)null));
        // The cost flag is passed down so the named history blanks costs by the same rule as the
        // unit row below.
        var history = StockMovementRows.Name(names, [.. entries], canSeeCost);

        var soldLine = row.SoldSaleLineUid;
        // Sale facts are fetched only when the unit has a sold sale line; an unsold unit yields
        // null facts and therefore a null warranty end.
        var facts = soldLine is { } saleLine ? sales.FactsFor(saleLine) : null;
        var warrantyEndsOn = facts?.WarrantyEndsOn;

        // Costs are set to null, not zero, and the carried-over flag is cleared so a hidden cost
        // leaves no hint that one existed.
        var shownRow = canSeeCost
            ? unit
            : unit with { ReceivedCost = null, Cost = null, CostCarriedOver = false };

        // ShowsCost lets the caller tell a blanked cost apart from a unit that simply has none.
        return Task.FromResult<SerialUnitHistory?>(new SerialUnitHistory(
            Unit: shownRow,
            Movements: history,
            Sale: facts,
            WarrantyEndsOn: warrantyEndsOn,
            ShowsCost: canSeeCost));
    }
}
