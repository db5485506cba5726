/*
 * Turns pay rule values into five business-scope setting rows and writes them all through
 * SqliteSettingStore.WriteOn. The writes run on the submitted connection inside one explicit
 * transaction, which rolls back and rethrows on any failure. One set of timestamps is taken before
 * submission and shared by every row. The rows are returned as they were built.
 */
using System.Globalization;
using TalroVia.Application.Settings;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.StaffPay;

/// <summary>
/// Writes the shop's pay rules as the five business-scope settings the pay rules are read from,
/// together in one transaction, so the rules never stand half changed.
/// </summary>
[EditionFeature(Feature.StaffAttendance)]
public sealed class SqlitePayRulesStore : IPayRulesStore
{
    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;

    public SqlitePayRulesStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>Stores <paramref name="values"/> and returns the setting rows as written.</summary>
    public IReadOnlyList<StoredSetting> Save(PayRuleValues values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Days are deduplicated and sorted by number before joining, so equal sets give equal
        // text. For example, Sunday, Saturday, Sunday becomes "0,6".
        var weekly = string.Join(",", values.WeeklyHolidays.Distinct().Order()
            .Select(day => ((int)day).ToString(CultureInfo.InvariantCulture)));
        StoredSetting[] rows =
        [
            Business(SettingsCatalog.StaffPayWeeklyHoliday.Id, SettingValue.FromText(weekly)),
            Business(SettingsCatalog.StaffPayMonthSplit.Id, SettingValue.FromText(StaffPayRuleMap.TokenOf(values.Split))),
            Business(SettingsCatalog.StaffPayStandardDayMinutes.Id, SettingValue.FromNumber(values.StandardDayMinutes)),
            Business(SettingsCatalog.StaffPayHalfDayMinutes.Id, SettingValue.FromNumber(values.HalfDayMinutes)),
            Business(SettingsCatalog.StaffPayHolidayWork.Id, SettingValue.FromText(StaffPayRuleMap.TokenOf(values.HolidayWork))),
        ];
        // A single Take gives all five rows the same timestamps.
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            // BEGIN IMMEDIATE takes SQLite's write lock at the start rather than at the first
            // write.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                foreach (var row in rows)
                {
                    SqliteSettingStore.WriteOn(connection, row, stamp, timestamps);
                }

                SqliteCall.Execute(connection.Handle, "COMMIT;");
            }
            catch
            {
                // The rollback undoes any rows already written, and the original exception is
                // rethrown.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
        }).GetAwaiter().GetResult();
        // The rows returned are those built above, not re-read from the store.
        return rows;
    }

    private static StoredSetting Business(string definitionId, SettingValue value) =>
        new(definitionId, SettingScope.Business, Guid.Empty, value);
}
