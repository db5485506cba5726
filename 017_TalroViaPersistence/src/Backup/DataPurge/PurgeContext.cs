using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Backup.DataPurge;

/// <summary>
/// Everything a removal step needs from the operation about it: the live connection, the cutoff day and the moment to be written
/// in, and the running count of rows each step removed or carried forward. Steps read and change rows through this one connection
/// so that all of them share the destructive transaction and abandon together.
/// </summary>
[EditionFeature(Feature.DataPurge)]
internal sealed class PurgeContext
{
    private readonly DatastoreConnection connection;
    private readonly Currency? baseCurrency;
    private readonly Dictionary<string, long> counts = new(StringComparer.Ordinal);

    /// <summary>
    /// The context only holds these values and never checks them. RunUid must have at least 8
    /// bytes, because ledger opening rows take their id prefix from its first 8 bytes.
    /// </summary>
    internal PurgeContext(DatastoreConnection connection, int cutoffDay, long cutoffMicros, byte[] runUid, long runMicros, Currency? baseCurrency)
    {
        this.baseCurrency = baseCurrency;
        this.connection = connection;
        CutoffDay = cutoffDay;
        CutoffMicros = cutoffMicros;
        RunUid = runUid;
        RunMicros = runMicros;
    }

    internal DatastoreConnection Connection => connection;

    /// <summary>
    /// The shop's currency, which one sum-of-two-columns check needs to compare its two sides on the same minor unit.
    /// </summary>
    public Currency BaseCurrency => baseCurrency ?? throw new PurgeFailedException(
        "The purge was started without the shop's currency. Nothing was deleted.");

    public int CutoffDay { get; }

    /// <summary>The cutoff as a microsecond instant, for the stamps that ordering is verified against.</summary>
    public long CutoffMicros { get; }

    public byte[] RunUid { get; }

    public long RunMicros { get; }

    /// <summary>
    /// Gives the run id as an SQLite blob literal, for example X'0A1B…', so it can be written
    /// straight into statement text.
    /// </summary>
    public string RunUidLiteral => "X'" + Convert.ToHexString(RunUid) + "'";

    /// <summary>
    /// This is a live view, so readers see counts added later. A key appears only once something
    /// was counted under it.
    /// </summary>
    public IReadOnlyDictionary<string, long> Counts => counts;

    /// <summary>Runs one statement and returns the number of rows it changed, adding that number under the given key.</summary>
    public long Run(string sql, string? countKey = null)
    {
        // sqlite3_changes is read on the same handle straight after the statement, so it reports
        // that statement's effect. For statements that change no rows, such as CREATE or DROP, the
        // count is never added to.
        SqliteCall.Execute(connection.Handle, sql);
        long changed = SQLitePCL.raw.sqlite3_changes(connection.Handle);
        if (countKey != null && changed > 0)
        {
            // Counts for the same key add up across calls. Two steps that each remove 5 rows under
            // one key give 10.
            counts[countKey] = counts.GetValueOrDefault(countKey) + changed;
        }

        return changed;
    }

    /// <summary>Runs a query that must produce one number, with NULL reading as zero.</summary>
    public long Scalar(string sql) => SqliteCall.ScalarInteger(connection.Handle, sql) ?? 0;

    /// <summary>Adds to a diagnostic that affects neither the result nor the behaviour of the operation.</summary>
    public void Note(string countKey, long value) => counts[countKey] = counts.GetValueOrDefault(countKey) + value;
}
