/*
 * Supplies staff-pay code with the commission that can be paid up to a cutoff day, and records
 * which entries a payslip pays. Unsettled and OwedToLeavers take the Payable part of
 * CommissionMaturity.Split and convert its scaled amounts to Money in the configured currency.
 * Settle writes one sales_commission_settlement row per entry on the caller's connection, and
 * SettledBy counts those rows for a payslip. Since the queries ignore settlements on voided
 * payslips, voiding a payslip makes its entries unsettled again.
 */
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.SalespersonCommission;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.StaffPay;

/// <summary>
/// StaffPay.Write — maturity cutoff, then sales_commission_settlement rows on the connection that records a payslip.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class SqlitePayCommission : IPayCommissionSource, IPayCommissionSettlement
{
    private readonly DatastoreWriter writer;
    private readonly Currency currency;
    private readonly Func<int> holdDays;

    public SqlitePayCommission(DatastoreWriter writer, Currency currency, Func<int>? holdDays = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
        this.holdDays = holdDays ?? (() => 0);
    }

    /// <summary>
    /// This overload opens its own read.
    /// </summary>
    public IReadOnlyList<PayCommissionEntry> Unsettled(Guid staffUid, DateOnly through)
    {
        // The hold period is read before the read starts: its setting reads the store itself.
        var hold = Math.Max(0, holdDays());
        return writer.Read(connection => Unsettled(connection, staffUid, through, hold));
    }

    /// <summary>
    /// This overload runs the split on a connection the caller already holds.
    /// </summary>
    public IReadOnlyList<PayCommissionEntry> Unsettled(DatastoreConnection connection, Guid staffUid, DateOnly through)
    {
        ArgumentNullException.ThrowIfNull(connection);
        return Unsettled(connection, staffUid, through, Math.Max(0, holdDays()));
    }

    /// <summary>
    /// Only Payable entries are returned; held and not-recovered entries are left for a later run.
    /// The cutoff day is passed to Split as the day maturity is measured against.
    /// </summary>
    private IReadOnlyList<PayCommissionEntry> Unsettled(DatastoreConnection connection, Guid staffUid, DateOnly through, int hold)
    {
        var split = CommissionMaturity.Split(connection, staffUid, through, hold);
        var entries = new List<PayCommissionEntry>();
        entries.AddRange(split.Payable.Select(entry => new PayCommissionEntry(entry.Uid, entry.Kind, Money.FromScaledUnits(entry.AmountE4, currency), entry.Day)));
        return entries;
    }

    public IReadOnlyList<PayCommissionOwed> OwedToLeavers(DateOnly through)
    {
        // Read once, before the read starts, so every leaver in this pass uses the same hold
        // period (its setting reads the store itself).
        var holdDays = Math.Max(0, this.holdDays());
        return writer.Read(connection =>
        {
            // Finds each staff member, once, who has a final-pay row and at least one entry on or
            // before the cutoff with no live settlement.
            const string BetweenRuns =
                "SELECT DISTINCT e.staff_uid\n" +
                "FROM sales_commission_entry e\n" +
                "WHERE e.business_day <= ?1\n" +
                "  AND NOT EXISTS (\n" +
                "  SELECT 1 FROM sales_commission_settlement s\n" +
                "  WHERE s.entry_uid = e.uid\n" +
                "    AND NOT EXISTS (SELECT 1 FROM payslip_void v WHERE v.payslip_uid = s.payslip_uid))\n" +
                "  AND EXISTS (SELECT 1 FROM staff_final_pay f WHERE f.staff_uid = e.staff_uid);";

            var staff = CatalogRead.Many(connection, BetweenRuns,
                statement => SQLitePCL.raw.sqlite3_bind_int(statement, 1, through.DayNumber),
                statement => Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)));
            var owed = new List<PayCommissionOwed>();
            foreach (var uid in staff)
            {
                var split = CommissionMaturity.Split(connection, uid, through, holdDays);
                var unclaimedE4 = split.Payable.Sum(entry => entry.AmountE4);
                // A leaver is listed only when Split reports a LeftOn day and the payable total is
                // positive. Payable entries of 30000 and -45000 sum to -15000, so nothing is owed.
                if (split.LeftOn is { } leftOn && unclaimedE4 > 0)
                    owed.Add(new PayCommissionOwed(uid, Money.FromScaledUnits(unclaimedE4, currency), leftOn));
            }
            return owed;
        });
    }

    /// <summary>
    /// Entries and settlement uids are paired by index. The count check throws before any row is
    /// inserted. Every row gets the same evidence stamp plus its own entry's kind, amount and
    /// business day. Nothing here opens a transaction, so any all-or-nothing behaviour belongs to
    /// the caller's connection.
    /// </summary>
    public void Settle(DatastoreConnection connection, Guid payslipUid, Guid staffUid,
        IReadOnlyList<PayCommissionEntry> entries, IReadOnlyList<Guid> uids, StaffPayRowStamp evidence)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(uids);
        if (uids.Count != entries.Count)
            throw new ArgumentException("One settlement uid is needed for each entry.", nameof(uids));

        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            var uid = uids[index];
            SecurityRowStamp.Execute(connection,
                "INSERT INTO sales_commission_settlement (\n" +
                "  uid, entry_uid, payslip_uid, staff_uid, kind, amount_e4, entry_day,\n" +
                "  device_ordinal, occurred_at_utc, business_day, sys_clock_utc, time_confidence)\n" +
                "VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12);",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, uid);
                    SecurityRowStamp.BindUid(statement, 2, entry.EntryUid);
                    SecurityRowStamp.BindUid(statement, 3, payslipUid);
                    SecurityRowStamp.BindUid(statement, 4, staffUid);
                    SQLitePCL.raw.sqlite3_bind_int(statement, 5, entry.Kind);
                    SQLitePCL.raw.sqlite3_bind_int64(statement, 6, entry.Amount.ScaledUnits);
                    // entry_day is the day the overview reader filters settled amounts by.
                    SQLitePCL.raw.sqlite3_bind_int(statement, 7, entry.BusinessDay.DayNumber);
                    SQLitePCL.raw.sqlite3_bind_int(statement, 8, evidence.DeviceOrdinal);
                    SQLitePCL.raw.sqlite3_bind_int64(statement, 9, evidence.OccurredAtUtc);
                    SQLitePCL.raw.sqlite3_bind_int(statement, 10, evidence.BusinessDay);
                    SQLitePCL.raw.sqlite3_bind_int64(statement, 11, evidence.SysClockUtc);
                    SQLitePCL.raw.sqlite3_bind_int(statement, 12, evidence.Confidence);
                });
        }
    }

    /// <summary>
    /// Counts every settlement row for the payslip, with no check against payslip_void. The result
    /// is 0 when no row is stepped.
    /// </summary>
    public int SettledBy(DatastoreConnection connection, Guid payslipUid)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var statement = SqliteCall.PrepareForRead(connection.Handle,
            "SELECT count(*) FROM sales_commission_settlement WHERE payslip_uid = ?1;");
        try
        {
            SecurityRowStamp.BindUid(statement, 1, payslipUid);
            return SqliteCall.Step(statement, connection.Handle) ? SQLitePCL.raw.sqlite3_column_int(statement, 0) : 0;
        }
        finally
        {
            // Finalize runs even if binding or stepping throws, so the prepared statement is
            // always released.
            SQLitePCL.raw.sqlite3_finalize(statement);
        }
    }
}
