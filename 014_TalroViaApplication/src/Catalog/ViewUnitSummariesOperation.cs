/*
 * Lists units of measure with how many products use each, whether each is shipped, its smallest
 * quantity step and whether it is locked. It runs as a guarded operation that needs ProductEdit,
 * is refused while locked and originates nothing. Its bool request decides whether archived units
 * are included.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

public sealed record UnitSummary(
    UnitDefinition Unit,
    int ProductCount,
    bool IsShipped,
    decimal SmallestStep,
    bool AsksForQuantity,
    bool IsLocked);

public sealed class ViewUnitSummariesOperation : GuardedOperation<bool, IReadOnlyList<UnitSummary>>
{
    private readonly IUnitStore units;
    private readonly ICatalogueCountSource counts;

    internal ViewUnitSummariesOperation(
        IUnitStore units,
        ICatalogueCountSource counts,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        this.units = units;
        this.counts = counts;
    }

    protected override PermissionKey RequiredPermission =>
        Permissions.ProductEdit;

    protected override OriginationClass Originates =>
        OriginationClass.None;

    protected override bool BlockedWhileLocked =>
        true;

    protected override AuditEntityType RefusedEntityType =>
        AuditEntityType.Unit;

    /// <summary>
    /// A true request keeps archived units; false drops them. The work is done synchronously and
    /// returned as a completed task.
    /// </summary>
    protected override Task<IReadOnlyList<UnitSummary>> ExecuteAsync(
        UserActor actor,
        bool request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // A unit whose code is absent from this map counts as used by 0 products.
        var used = counts.ProductsPerUnit();

        var shippedOrder = new Dictionary<string, int>();

        foreach (var unit in ShippedUnits.All)
        {
            // Count read before the insert numbers shipped codes 0, 1, 2 in ShippedUnits.All
            // order.
            shippedOrder[unit.Code] = shippedOrder.Count;
        }

        // Shipped codes sort first by that position. Every other code gets int.MaxValue, so those
        // units follow, sorted by name ignoring case, then by code.
        IReadOnlyList<UnitSummary> survivors =
        [
            .. units
                .List()
                .Where(unit => request || !unit.IsArchived)
                .Select(unit =>
                {
                    var productCount = used.TryGetValue(unit.Code, out var count) ? count : 0;

                    var shipped = UnitRules.IsShipped(unit);

                    // A unit is locked when it is shipped or at least one product uses it.
                    return new UnitSummary(
                        Unit: unit,
                        ProductCount: productCount,
                        IsShipped: shipped,
                        SmallestStep: StepOf(unit.DecimalPlaces),
                        AsksForQuantity: unit.CapturesQuantityOnAdd,
                        IsLocked: shipped || productCount > 0);
                })
                .OrderBy(summary =>
                    shippedOrder.TryGetValue(summary.Unit.Code, out var position) ? position : int.MaxValue)
                .ThenBy(summary => summary.Unit.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(summary => summary.Unit.Code, StringComparer.Ordinal),
        ];

        return Task.FromResult<IReadOnlyList<UnitSummary>>(survivors);
    }

    /// <summary>
    /// The decimal constructor builds 1 scaled by 10 to the minus places, so 2 places gives 0.01.
    /// Negative places clamp to 0, giving 1, and 9 clamps to 6, giving 0.000001.
    /// </summary>
    private static decimal StepOf(int decimalPlaces) =>
        new(1, 0, 0, false, (byte)Math.Clamp(decimalPlaces, 0, 6));
}
