/*
 * Checks receipt lines for device units and refuses any line that needs serial-tracked units,
 * since no units can be recorded here. A batch that passes gets the shared NoDeviceCargo, whose
 * stock movements come straight from the delivery plan and whose unit, link and intake outputs are
 * empty. A batch that fails gets the first bad line's fault and a null cargo. Voiding returns no
 * rows unless ledger entries carry serials, and then it throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Inventory;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Procurement;

namespace TalroVia.Persistence.Procurement;

/// <summary>
/// Carries one line
/// </summary>
/// <param name="Quantity">Quantity of received item</param>
public readonly record struct DeviceLineInput(
    Guid ProductUid,
    Quantity Quantity,
    Money LineTotal,
    IReadOnlyList<DeviceUnitEntry> Devices);

public readonly record struct PreparedDevices(
    DeviceFault Fault,
    int Line,
    IReadOnlyList<DeviceFinding> Findings,
    IDeviceCargo Cargo);

public sealed class NoPurchasedDevices : IPurchasedDevices
{
    public static NoPurchasedDevices Instance { get; } = new();

    public PreparedDevices Prepare(
        IReadOnlyList<DeviceLineInput> lines,
        IReadOnlyList<StockedProduct> products,
        Guid locationUid,
        Guid supplierUid,
        Guid receiptUid,
        string country,
        bool fromCustomer = false)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(products);

        for (var line = 0; line < lines.Count; line++)
        {
            // A null Devices list counts as zero units.
            var carried = lines[line].Devices?.Count ?? 0;

            if (!products[line].SerialTracked)
            {
                if (carried > 0)
                {
                    return Faulted(DeviceFault.NotAvailable, line);
                }
            }
            else
            {
                // A serial-tracked product is always refused here, even when it carries units;
                // none carried gives LineNeedsDevices, any other count gives CountDiffers.
                return Faulted(
                    carried == 0 ? DeviceFault.LineNeedsDevices : DeviceFault.CountDiffers,
                    line);
            }
        }

        // With Fault None, the Line value 0 refers to no line.
        return new PreparedDevices(DeviceFault.None, 0, Array.Empty<DeviceFinding>(),
            NoDeviceCargo.Instance);
    }

    public bool IsRace(Exception failure) => false;

    /// <summary>
    /// Whether any unit a receipt intaked has since left the stockroom.
    ///
    /// Stock recorded against a location rather than a serial will always return false.
    /// </summary>
    public static bool AnyDeviceHasMoved(IReadOnlyList<StockLedgerEntry> received)
    {
        ArgumentNullException.ThrowIfNull(received);
        // Only the presence of a serial is tested, not where the unit is now, so a single
        // serialised entry makes this true.
        return received.Any(static entry => entry.SerialUid is not null);
    }

    public static IReadOnlyList<FinalisationRow> VoidRows(
       IReadOnlyList<StockLedgerEntry> received)
    {
        ArgumentNullException.ThrowIfNull(received);

        // Entries recorded only against a location leave nothing device-related to undo.
        if (!AnyDeviceHasMoved(received))
        {
            IReadOnlyList<FinalisationRow> stockEntries = Array.Empty<FinalisationRow>();
            return stockEntries;
        }

        throw new InvalidOperationException(
            "This build has no device register, so a receipt that holds devices cannot be reversed (FEAT-CORE-012).");
    }

    /// <summary>
    /// A fault has no findings and a null Cargo, so check Fault before using Cargo.
    /// </summary>
    private static PreparedDevices Faulted(DeviceFault fault, int line) => 
        new PreparedDevices(fault, line, Array.Empty<DeviceFinding>(), null);
}

public sealed class NoDeviceCargo : IDeviceCargo
{
    public static NoDeviceCargo Instance { get; } = new();

    public bool IsEmpty => true;

    public IReadOnlyList<StockMovementRequest> Movements(
        DeliveryPlan plan,
        Guid receiptUid,
        Guid locationUid,
        IReadOnlyList<StockedProduct> products)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // locationUid and products are ignored, so the result is exactly the plan's movements for
        // this receipt, with no per-unit entries.
        return plan.MovementsFor(receiptUid);
    }

    public IReadOnlyList<FinalisationRow> UnitRows(
        DatastoreConnection connection,
        long createdAtUtc) => Array.Empty<FinalisationRow>();

    public IReadOnlyList<FinalisationRow> LinkRows(
        IReadOnlyList<Guid> receiptLineUids) => Array.Empty<FinalisationRow>();

    /// <summary>
    /// No line resolves to a unit, and Intaked gives null rather than an empty list.
    /// </summary>
    public Guid? SingleUnitOf(int line) => null;

    public IReadOnlyList<DeviceIntaked>? Intaked() => null;
}
