using System;
using System.Collections.Generic;
using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Procurement;

/// <summary>The IPurchasedDevices for Contractor editions. It prepares received device lines through the
/// planner. IsRace treats a device race, or a SQLite constraint failure (result code 19), as a race with a
/// concurrent intake.</summary>
[EditionFeature(TalroVia.Core.Editions.Feature.Contractor)]
public sealed class PurchasedDeviceIntake : IPurchasedDevices
{
    private readonly DeviceIntakePlanner planner;

    public PurchasedDeviceIntake(DeviceIntakePlanner planner)
    {
        // A null planner fails here at construction rather than on the first Prepare.
        this.planner = planner ?? throw new ArgumentNullException(nameof(planner));
    }

    public PreparedDevices Prepare(
        IReadOnlyList<DeviceLineInput> lines,
        IReadOnlyList<StockedProduct> products,
        Guid locationUid,
        Guid supplierUid,
        Guid receiptUid,
        string country,
        bool fromCustomer = false)
    {
        // The planner builds the devices; this method only copies the result's fields into
        // PreparedDevices.
        PurchasedDevices.Result result = PurchasedDevices.Prepare(planner, lines, products, locationUid, supplierUid, receiptUid, country, fromCustomer);
        return new PreparedDevices(result.Fault, result.Line, result.Findings, result.Devices);
    }

    /// <summary>
    /// Only these two failures count as a concurrent-intake clash, so only they let the caller
    /// retry. Code 19 covers every SQLite constraint failure, including ones a retry cannot clear.
    /// </summary>
    public bool IsRace(Exception failure) =>
        failure is PurchasedDevices.DeviceRace
            || failure is Engine.SqliteOperationException sqlite && sqlite.ResultCode == SQLitePCL.raw.SQLITE_CONSTRAINT;
}
