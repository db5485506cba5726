/*
 * Reads and updates the single credential policy row with id 0. CredentialPolicy.Validate runs
 * both when a row is loaded and before one is saved, so an out-of-range policy can neither load
 * nor save. Reads go through the writer's read path, and writes go through its submit path and
 * block until they are done.
 */
using TalroVia.Application.Security;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// SQLite implementation of <see cref="ICredentialPolicyStore"/>: the single shop-wide row.
///
/// Migration 0005 seeds the row, so a missing one is a broken datastore rather than a state the
/// app can be asked to handle.
/// </summary>
public sealed class SqliteCredentialPolicyStore : ICredentialPolicyStore
{
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Written onto the policy row with each update, recording the device that last saved it.
    /// </summary>
    private readonly int deviceOrdinal;

    public SqliteCredentialPolicyStore(DatastoreWriter writer, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);

        this.writer = writer;
        this.deviceOrdinal = deviceOrdinal;
    }

    public CredentialPolicy Read()
    {
        return writer.Read(connection =>
        {
            var statement = SqliteCall.PrepareForRead(
                connection.Handle,
                "SELECT password_min_length, password_expiry_days, password_reuse_depth,\n" +
                "       pin_min_length, lockout_threshold, lockout_seconds\n" +
                "FROM credential_policy WHERE id = 0;");
            try
            {
                // A missing row is treated as fatal rather than replaced by defaults.
                if (!SqliteCall.Step(statement, connection.Handle))
                {
                    throw new InvalidOperationException(
                        "credential_policy holds no row. Migration 0005 seeds it, so this datastore's " +
                        "schema is not the one this build expects.");
                }

                // Columns are read in SELECT order, and lockout_seconds becomes the LockoutWindow
                // TimeSpan, so a stored 900 reads back as 15 minutes.
                var policy = new CredentialPolicy(
                    raw.sqlite3_column_int(statement, 0),
                    raw.sqlite3_column_int(statement, 1),
                    raw.sqlite3_column_int(statement, 2),
                    raw.sqlite3_column_int(statement, 3),
                    raw.sqlite3_column_int(statement, 4),
                    TimeSpan.FromSeconds(raw.sqlite3_column_int(statement, 5)));

                // A row a previous build wrote under looser limits must not run this build's
                // service unguarded. The check is the same one Write applies.
                policy.Validate();
                return policy;
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }
        });
    }

    public void Write(CredentialPolicy policy)
    {
        // Validation runs before anything is submitted, so an invalid policy throws on the
        // caller's thread and the row is left as it was.
        policy.Validate();

        writer.Submit(connection =>
        {
            // Only the seeded row is updated; this statement never inserts one.
            SecurityRowStamp.Execute(connection,
                "UPDATE credential_policy\n" +
                "SET password_min_length = ?1, password_expiry_days = ?2, password_reuse_depth = ?3,\n" +
                "    pin_min_length = ?4, lockout_threshold = ?5, lockout_seconds = ?6, device_ordinal = ?7\n" +
                "WHERE id = 0;",
                statement =>
                {
                    raw.sqlite3_bind_int(statement, 1, policy.PasswordMinimumLength);
                    raw.sqlite3_bind_int(statement, 2, policy.PasswordExpiryDays);
                    raw.sqlite3_bind_int(statement, 3, policy.PasswordReuseDepth);
                    raw.sqlite3_bind_int(statement, 4, policy.PinMinimumLength);
                    raw.sqlite3_bind_int(statement, 5, policy.LockoutThreshold);
                    // The cast truncates, so a 90.7 second window is stored as 90 and reads back
                    // as 90 seconds.
                    raw.sqlite3_bind_int(statement, 6, (int)policy.LockoutWindow.TotalSeconds);
                    raw.sqlite3_bind_int(statement, 7, deviceOrdinal);
                });
        }).GetAwaiter().GetResult();
    }
}
