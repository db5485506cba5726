/*
 * Writes a refund policy as three business-scope settings. When a store-credit choice is given, it
 * also enables or archives the store-credit payment method. All of this runs on the writer inside
 * one BEGIN IMMEDIATE transaction. A failure rolls the transaction back and rethrows. The caller
 * blocks until the submitted work finishes and then gets back the settings that were stored.
 */
using TalroVia.Application.Sales;
using TalroVia.Application.Settings;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;
using TalroVia.Domain.Payments;
using TalroVia.Persistence.Engine;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Saves the refund policy as its three business-wide settings in <c>setting_value</c> and, when
/// the store-credit choice changes, shows or hides the shipped store-credit refund method in
/// <c>payment_method</c> - all in one transaction, so the policy and the method a return offers
/// never disagree.
/// </summary>
public sealed class SqliteRefundPolicyStore : IRefundPolicyStore
{
    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;

    public SqliteRefundPolicyStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        // The stamp is handed to each setting write along with the timestamps taken for the save.
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public IReadOnlyList<StoredSetting> Save(RefundPolicy policy, bool? storeCreditMethodEnabled)
    {
        ArgumentNullException.ThrowIfNull(policy);
        IReadOnlyList<StoredSetting> settings =
        [
            new(SettingsCatalog.ReturnsAllowMoneyBack.Id, SettingScope.Business, Guid.Empty, SettingValue.FromFlag(policy.AllowMoneyBack)),
            new(SettingsCatalog.ReturnsAllowStoreCredit.Id, SettingScope.Business, Guid.Empty, SettingValue.FromFlag(policy.AllowStoreCredit)),
            new(SettingsCatalog.ReturnsDefaultExpiry.Id, SettingScope.Business, Guid.Empty, SettingValue.FromText(policy.DefaultExpiry.Token)),
        ];
        // Timestamps are taken once, before submitting, so all three settings of one save carry
        // the same time values.
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            // IMMEDIATE takes the write lock at the start, so no other writer can get in between
            // the settings and the method update.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                foreach (var setting in settings)
                {
                    SqliteSettingStore.WriteOn(connection, setting, stamp, timestamps);
                }

                // A null choice leaves payment_method untouched, and only the settings are
                // written.
                if (storeCreditMethodEnabled is { } enabled)
                {
                    SecurityRowStamp.Execute(connection,
                        "UPDATE payment_method SET is_enabled = ?2, is_archived = ?3 WHERE code = ?1;",
                        statement =>
                        {
                            sqlite3_bind_text(statement, 1, ShippedPaymentMethods.StoreCreditCode);
                            // Enabling sets is_enabled to 1 and is_archived to 0, and disabling
                            // flips both. The method row is hidden, not deleted.
                            sqlite3_bind_int(statement, 2, enabled ? 1 : 0);
                            sqlite3_bind_int(statement, 3, enabled ? 0 : 1);
                        });
                }

                SqliteCall.Execute(connection.Handle, "COMMIT;");
            }
            catch
            {
                // The rollback runs before the rethrow, so a failed setting write leaves neither
                // the settings nor the method changed.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }

            return 0;
        }).GetAwaiter().GetResult();
        return settings;
    }
}
