using System.Globalization;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Sync;

/// <summary>One shared data table, named by the columns a SHARED_TABLE_BRIDGE verb writes —
/// identity and stamps first, in the handler's fixed order.</summary>
[EditionFeature(Feature.AdvancedSync)]
public sealed record SharedTable(string Name, string KeyColumn, IReadOnlyList<string> Columns);

/// <summary>The value translation and the write statement the shared handlers share, so every
/// entity crosses over the way every other one does and the kernel's recorder adds the stamps it
/// owns centrally.</summary>
[EditionFeature(Feature.AdvancedSync)]
public static class SharedTableRows
{
    /// <summary>Reads one live row's columns out in <paramref name="columns"/> order for
    /// <see cref="SharedRowCodec.Writer"/>: NULL stays NULL, an integer stays an
    /// integer, text stays text and anything else is written as a blob.</summary>
    public static void Encode(sqlite3_stmt statement, int columns, SharedRowCodec.Writer writer)
    {
        ArgumentNullException.ThrowIfNull(statement);
        ArgumentNullException.ThrowIfNull(writer);
        for (int i = 0; i < columns; i++)
        {
            int type = raw.sqlite3_column_type(statement, i);
            if (type == raw.SQLITE_NULL)
            {
                writer.WriteNull();
            }
            else if (type == raw.SQLITE_INTEGER)
            {
                writer.Write(raw.sqlite3_column_int64(statement, i));
            }
            else if (type == raw.SQLITE_TEXT)
            {
                writer.Write(raw.sqlite3_column_text(statement, i).utf8_to_string());
            }
            else
            {
                // No shared column is a blob, but a row from any table reaches here, so take the
                // bytes raw rather than failing the whole body on one unexpected one.
                writer.WriteBlob(raw.sqlite3_column_blob(statement, i).ToArray());
            }
        }
    }

    /// <summary>
    /// Reads exactly 'columns' values in writer order, and each arrives as whatever type the reader
    /// produced. Bind accepts only null, long, string and byte[], so any other type from the reader
    /// fails there, not here.
    /// </summary>
    public static IReadOnlyList<object?> Decode(SharedRowCodec.Reader reader, int columns)
    {
        ArgumentNullException.ThrowIfNull(reader);
        object?[] values = new object?[columns];
        for (int i = 0; i < columns; i++)
        {
            values[i] = reader.ReadValue();
        }
        return values;
    }

    /// <summary>Binds <paramref name="values"/> to a write statement's parameters, starting at
    /// <paramref name="firstIndex"/>. Any scalar SQLite can hold binds; a shared column is one.</summary>
    public static void Bind(sqlite3_stmt statement, IReadOnlyList<object?> values, int firstIndex = 1)
    {
        ArgumentNullException.ThrowIfNull(statement);
        ArgumentNullException.ThrowIfNull(values);
        for (int i = 0; i < values.Count; i++)
        {
            // SQLite parameters are 1-based. With the default firstIndex of 1, values[0] binds to
            // ?1.
            int parameter = firstIndex + i;
            switch (values[i])
            {
                case null:
                    raw.sqlite3_bind_null(statement, parameter);
                    break;
                case long integer:
                    raw.sqlite3_bind_int64(statement, parameter, integer);
                    break;
                case string text:
                    raw.sqlite3_bind_text(statement, parameter, text);
                    break;
                case byte[] blob:
                    raw.sqlite3_bind_blob(statement, parameter, blob);
                    break;
                // An int, double or other boxed type lands here. Widening is not attempted, so the
                // caller must pass integers as long.
                default:
                    throw new InvalidOperationException(
                        string.Create(CultureInfo.InvariantCulture, $"A shared row carries {values[i]!.GetType().Name}, which no STRICT column can hold."));
            }
        }
    }

    /// <summary>The upsert every handler keys its apply on: <paramref name="conflictColumns"/>
    /// names the columns that identify a local row and the statement updates whatever else the
    /// envelope carried. This one says nothing about which version wins — the kernel decides that
    /// before the handler runs.</summary>
    public static string Upsert(SharedTable table, params string[] conflictColumns)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(conflictColumns);
        // The recorder's six stamp columns always follow the table's own columns. Their ?N indexes
        // continue from there, so a table with 5 columns binds its stamps at ?6 to ?11.
        var stamps = new[] { "device_ordinal", "occurred_at_utc", "sys_clock_utc", "boot_session_id", "mono_ticks", "time_confidence" };
        string columns = string.Join(", ", table.Columns.Concat(stamps));
        // Placeholders are numbered, not bare '?', so an update assignment can reuse the same
        // index as its insert value without a second bind.
        string values = string.Join(", ", Enumerable.Range(1, table.Columns.Count + stamps.Length).Select(i => string.Create(CultureInfo.InvariantCulture, $"?{i}")));
        // Each column keeps its 1-based position before the conflict columns are filtered out.
        // That way an assignment such as 'qty = ?3' still points at the insert's third value after
        // the key column is dropped.
        IEnumerable<string> updates = table.Columns
            .Concat(stamps)
            .Select((column, i) => new { column, index = i + 1 })
            .Where(entry => !conflictColumns.Contains(entry.column, StringComparer.Ordinal))
            .Select(entry => string.Create(CultureInfo.InvariantCulture, $"{entry.column} = ?{entry.index}"));
        // If every column and stamp were a conflict column this would be empty and the SQL would
        // be invalid. There are always six stamps, so that only happens if a stamp is passed as a
        // conflict column.
        string assignments = string.Join(", ", updates);
        return string.Create(CultureInfo.InvariantCulture,
            $"INSERT INTO {table.Name} ({columns}) VALUES ({values}) ON CONFLICT ({string.Join(", ", conflictColumns)}) DO UPDATE SET {assignments};");
    }

    /// <summary>
    /// The column is expected to hold the 16-byte UUIDv7 storage form that Uuid7Storage reads.
    /// </summary>
    public static Guid ReadUid(sqlite3_stmt statement, int index)
    {
        ArgumentNullException.ThrowIfNull(statement);
        return Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, index));
    }

    public static void Execute(DatastoreConnection connection, string sql, Action<sqlite3_stmt> bind)
    {
        ArgumentNullException.ThrowIfNull(connection);
        SecurityRowStamp.Execute(connection, sql, bind);
    }
}
