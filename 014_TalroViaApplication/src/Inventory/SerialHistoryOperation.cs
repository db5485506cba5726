using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Auditing;
using Serial = TalroVia.Domain.Inventory.Serial;

namespace TalroVia.Application.Inventory;

/// <summary>
/// A unit's sale disclosure together with its registered warranty window — the two facts a
/// receipt reprints, and the two a cashier asks the till for at the counter. The point of the
/// record is that the two come out of one read, so the refund path is handed both without asking twice.
/// </summary>
/// <param name="Serial">The unit itself — its state, its frozen cost, the supplier line that seeded it.</param>
/// <param name="Sale">
/// What was disclosed on the unit's way out, or <c>null</c> when the unit has not been sold
/// (<b>not a cost figure</b>; see <see cref="SerialSaleFacts"/>).
/// </param>
/// <param name="WarrantyEndsOn">
/// The warranty end the sale facts carry, or <c>null</c> when there is none. Never a wall-clock
/// comparison to call it expired — the <em>decision</em> lives at the call site.
/// </param>
[EditionFeature(Feature.Inventory)]
public readonly record struct SerialHistory(Serial Serial, SerialSaleFacts? Sale, DateOnly? WarrantyEndsOn);

/// <summary>
/// Finds one device by its code and reports its sale facts for the cashier's refund desk and the
/// reprint, together with the warranty window.
/// </summary>
/// <remarks>
/// <para>
/// It requires <c>Inventory.View</c> and is refused while the register is locked. What this returns
/// is no more than the unit's state and the sale facts already disclosed on the way out. It is a
/// read, so it stamps nothing and writes no audit row: a <see cref="GuardedOperation{TIn,TOut}"/>
/// it still is, for its password and location prongs.
/// </para>
/// <para>
/// One query, two results: the reprint needs the sale facts alone, the return shows the device and
/// its sale either way, and <see cref="SerialHistory"/> is the seam — not a second read.
/// </para>
/// <para>
/// An empty code, or a code not registered <em>in this database</em>, yields <c>null</c>.
/// </para>
/// </remarks>
[EditionFeature(Feature.Inventory)]
public sealed class SerialHistoryOperation : GuardedOperation<string, SerialHistory?>
{
    private readonly ISerialStore serials;
    private readonly ISerialSaleLookup sales;

    public SerialHistoryOperation(
        ISerialStore serials,
        ISerialSaleLookup sales,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(serials);
        // Unlike the scan lookup, the sale lookup is required here, and construction throws
        // without it.
        ArgumentNullException.ThrowIfNull(sales);
        this.serials = serials;
        this.sales = sales;
    }

    protected override PermissionKey RequiredPermission => Permissions.InventoryView;

    // It reads, and changes nothing.
    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>
    /// Refused while the register is locked; the two sale-counter reads do not override this.
    /// </summary>
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Serial;

    protected override Task<SerialHistory?> ExecuteAsync(
        UserActor actor, string request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // An empty code is the same situation as one not registered: no unit to return.
        var code = (request ?? string.Empty).Trim();
        // The code is only trimmed, not folded to digits the way the scan lookup folds it, so a
        // grouped code is looked up exactly as typed.
        var unit = code.Length == 0 ? null : serials.FindByCode(code);
        if (unit is null)
        {
            return Task.FromResult<SerialHistory?>(null);
        }

        // The sale facts exist only once the unit was sold; the warranty end comes with them.
        var sale = unit.SoldSaleLineUid is { } soldLineUid
            ? sales.FactsFor(soldLineUid)
            : null;

        // WarrantyEndsOn is null when the unit has no sale line, when the lookup returns no facts,
        // or when the facts carry no warranty end.
        return Task.FromResult<SerialHistory?>(new SerialHistory(unit, sale, sale?.WarrantyEndsOn));
    }
}
