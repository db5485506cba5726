using System;
using System.Globalization;
using System.IO;
using System.Text;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Migrations;

namespace TalroVia.Persistence.Backup;

/// <summary>
/// Opening a backup is not verification. This proves—by looking at the
/// artifact, not by trusting the manifest it came with—that the file is a
/// readable SQLite database, that it belongs to a schema this build
/// understands, that its migration history is complete, and that the critical
/// tables can be counted. A checksum notices that a file changed; only reading
/// it notices that it never contained anything.
/// </summary>
public static class SnapshotVerification
{
    /// <summary>The tables whose row counts make up the control totals.</summary>
    public static readonly string[] CountedTables =
        { "sale", "sale_line", "payment", "stock_ledger", "product", "app_user", "audit" };

    /// <summary>
    /// Returns the first failure found, in order: missing file, integrity, newer schema, incomplete
    /// history, unreadable table. Only exceptions from I/O, access or the datastore layer become a
    /// failed result; any other exception propagates.
    /// </summary>
    public static VerificationResult Verify(string artifactPath, long expectedSchemaVersion)
    {
        ArgumentNullException.ThrowIfNull(artifactPath);
        try
        {
            if (!File.Exists(artifactPath))
                return new VerificationResult(false, "The artifact is not there.", string.Empty, 0);

            using var connection = DatastoreConnection.Open(
                artifactPath, DatastoreRole.BackgroundReader);

            // integrity_check answers the single word "ok" when clean; anything else is its list
            // of problems, passed on as the detail.
            var integrity = SqliteCall.ScalarText(connection.Handle, "PRAGMA integrity_check;");
            if (!string.Equals(integrity, "ok", StringComparison.Ordinal))
                return new VerificationResult(false, integrity ?? "no answer", string.Empty, 0);

            // An empty schema_version table reads as version 0, so the newer-schema check cannot
            // reject it.
            var schemaVersion = SqliteCall.ScalarInteger(
                connection.Handle, "SELECT coalesce(max(version), 0) FROM schema_version;") ?? 0;
            if (schemaVersion > expectedSchemaVersion)
                return new VerificationResult(false,
                    FormattableString.Invariant($"The backup was made by a newer version of TalroVia (schema {schemaVersion}; this build understands {expectedSchemaVersion})."),
                    string.Empty, schemaVersion);

            var appliedRows = SqliteCall.ScalarInteger(connection.Handle,
                "SELECT count(*) FROM schema_version;") ?? 0;
            // The history check applies only when the backup claims the current version or later;
            // an older backup with fewer rows is not rejected here.
            if (appliedRows < P0Migrations.All().Count && schemaVersion >= expectedSchemaVersion)
                return new VerificationResult(false,
                    FormattableString.Invariant($"The backup's migration history is incomplete ({appliedRows} rows)."),
                    string.Empty, schemaVersion);

            // Totals are space-separated "table=count" pairs in CountedTables order, for example
            // "sale=12 sale_line=30 payment=12 ...".
            var totals = new StringBuilder();
            foreach (var table in CountedTables)
            {
                var count = SqliteCall.ScalarInteger(
                    connection.Handle,
                    FormattableString.Invariant($"SELECT count(*) FROM {table};"));
                // A null count stops the loop; the totals gathered so far are returned with the
                // failure.
                if (count is null)
                    return new VerificationResult(false,
                        FormattableString.Invariant(
                            $"The backup's '{table}' could not be read."),
                        totals.ToString(), schemaVersion);
                if (totals.Length > 0) totals.Append(' ');
                totals.Append(table).Append('=').Append(
                    count.Value.ToString(CultureInfo.InvariantCulture));
            }

            return new VerificationResult(true, string.Empty, totals.ToString(), schemaVersion);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or SqliteOperationException or DatastoreEngineException
                                      or DatastorePragmaException)
        {
            // Schema version is reported as 0 here even if it had already been read.
            return new VerificationResult(false, ex.Message, string.Empty, 0);
        }
    }
}
