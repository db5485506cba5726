using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using SQLitePCL;

// The preflight for migration 0478, wired onto that migration and nowhere else:
// no version gate and no .NET constant that anything's version is checked
// against (the migration is the only place a version number is written down).
// It reports codes that resolve to two devices, because such a migration would
// either refuse on a constraint error or, written carelessly, coin a second
// unit and assign it to the device - which is how the count and the IMEI
// column came to disagree.

namespace TalroVia.Persistence.Migrations;

/// <summary>The disagreement checks migration 0478 runs before it changes
/// anything: a migration cannot refuse against a constant - there is none by
/// design - so it refuses against the declared rule instead.</summary>
internal static class DeviceCodesPreflight
{
    /// <summary>How many offenders to name before the rest are counted: a
    /// refusal that no operator can act on is worthless, and this many is more
    /// than any expected mess has been.</summary>
    private const int NamedAtMost = 10;

    // Every two-device code, however the duplicate arose, so that migration 0478
    // - which would refuse on this in an unsafe order - never has to choose
    // between two devices and coin a unit for the one IMEI: a unit is its code,
    // and the devices behind it are data.
    private const string Duplicates =
        "SELECT a.imei2, a.uid, a.serial_no, COALESCE(pa.name, ''), b.uid, b.serial_no, COALESCE(pb.name, '')\n" +
        "FROM serial a\n" +
        "JOIN serial b ON b.serial_no = a.imei2\n" +
        "LEFT JOIN product pa ON pa.uid = a.product_uid\n" +
        "LEFT JOIN product pb ON pb.uid = b.product_uid\n" +
        "WHERE a.imei2 <> ''\n" +
        "ORDER BY a.serial_no, b.serial_no;";

    /// <summary>The refusal detail when the datastore holds a code that
    /// resolves to two devices, or <c>null</c> when it does not.
    /// Migration 0478 would otherwise refuse on a raw constraint error, which
    /// names nothing an operator can act on.</summary>
    /// <param name="connection">The datastore under migration.</param>
    internal static string? Check(TalroVia.Persistence.Engine.DatastoreConnection connection)
    {
        System.ArgumentNullException.ThrowIfNull(connection);

        // A datastore whose devices carry no second code column has nothing
        // to mismatch.
        if (!HasColumn(connection, "serial", "imei2"))
        {
            // An older shape without the imei2 column cannot hold a clash, so the check passes
            // without querying the serial table.
            return null;
        }

        var named = new List<string>();
        int count = 0;

        var list = TalroVia.Persistence.Engine.SqliteCall.PrepareForRead(connection.Handle, Duplicates);
        try
        {
            while (TalroVia.Persistence.Engine.SqliteCall.Step(list, connection.Handle))
            {
                // Every offending pair is counted, even past the named limit, so the refusal
                // reports the true total.
                count++;
                if (named.Count < NamedAtMost)
                {
                    var code = raw.sqlite3_column_text(list, 0).utf8_to_string();
                    var first = Describe(list, 1);
                    var second = Describe(list, 4);
                    // A row can join to itself when a unit's second code equals its own serial
                    // number; identical descriptions mark that case and the message says so
                    // instead of naming the same unit twice.
                    named.Add(string.Equals(first, second, StringComparison.Ordinal)
                        ? System.FormattableString.Invariant(
                            $"the code '{code}' is both the serial number and the second IMEI of {first}")
                        : System.FormattableString.Invariant(
                            $"the code '{code}' is the second IMEI of {first} and the serial number of {second}"));
                }
            }
        }
        finally
        {
            raw.sqlite3_finalize(list);
        }

        // No clash means the migration may run, signalled by null rather than an empty string.
        if (count == 0)
        {
            return null;
        }

        var detail = new StringBuilder(
            "Device codes could not be moved to their own table (migration 0478, INV-SER-011): one " +
            "code must belong to one device, and ");
        detail.Append(count.ToString(CultureInfo.InvariantCulture));
        // The count drives the grammar: 1 gives "code belongs", any other number "codes belong".
        detail.Append(count == 1 ? " code belongs to two. " : " codes belong to two. ");
        detail.Append(string.Join("; ", named));
        detail.Append(
            ". Correct or archive the wrong unit in the previous version of the program, then start this one again.");
        // With 13 offenders and 10 named, the message ends with "(3 more are not listed here.)";
        // with 10 or fewer nothing is appended.
        if (count > named.Count)
        {
            detail.Append(System.FormattableString.Invariant(
                $" ({count - named.Count} more are not listed here.)"));
        }
        return detail.ToString();
    }

    /// <summary>
    /// The three columns read start at firstColumn, so this expects uid, serial number and product
    /// name adjacent in that order, as at 1 and 4 in the duplicate query.
    /// </summary>
    private static string Describe(sqlite3_stmt statement, int firstColumn)
    {
        // UUID v7 bytes in display order, so the operator hears the same
        // identity Diagnostics and the delivery guard name; a unit with no
        // product is described by its code alone.
        var uid = Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, firstColumn)).ToString("N", CultureInfo.InvariantCulture);
        var code = raw.sqlite3_column_text(statement, firstColumn + 1).utf8_to_string();
        var product = raw.sqlite3_column_text(statement, firstColumn + 2).utf8_to_string();
        // The query turns a missing product into an empty name, so an empty name here means the
        // unit has no product.
        return product.Length == 0
            ? System.FormattableString.Invariant($"the unit '{code}' (id {uid})")
            : System.FormattableString.Invariant(
                $"the unit '{code}' of '{product}' (id {uid})");
    }

    /// <summary>Whether a table already carries a column - the idiom the
    /// stock-column migration checks use - so a preflight that reads the
    /// replaced shape checks the shape before reading it.</summary>
    private static bool HasColumn(
        TalroVia.Persistence.Engine.DatastoreConnection connection, string table, string column)
    {
        var checker = TalroVia.Persistence.Engine.SqliteCall.PrepareForRead(
            connection.Handle, "SELECT 1 FROM pragma_table_info(?1) WHERE name = ?2;");
        try
        {
            raw.sqlite3_bind_text(checker, 1, table);
            raw.sqlite3_bind_text(checker, 2, column);
            // One row means the column exists; no row means the table lacks it or the table itself
            // is absent.
            return TalroVia.Persistence.Engine.SqliteCall.Step(checker, connection.Handle);
        }
        finally
        {
            // Finalised on every path so a failed bind or step leaves no open statement on the
            // migration's connection.
            raw.sqlite3_finalize(checker);
        }
    }
}
