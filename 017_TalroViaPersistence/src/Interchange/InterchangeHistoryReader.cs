/*
 * Lists recent data import and export events taken from the audit log as one newest-first list.
 * Each call to Read opens its own datastore reader and runs two audit queries, one for imports and
 * one for exports. AddFrom parses each row with InterchangeAuditText.Parse and keeps only rows
 * that produce an entry. The two sets are merged, sorted by time and cut to the requested limit.
 */
namespace TalroVia.Persistence.Interchange;

using TalroVia.Application.Interchange;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;

[EditionFeature(Feature.DataInterchange)]
public sealed class InterchangeHistoryReader : IInterchangeHistorySource
{
    /// <summary>
    /// With a limit of 10, up to 30 export rows are read before the merged list is cut back to 10.
    /// </summary>
    private const int ExportOverRead = 3;

    private readonly Func<DatastoreReader> open;

    public InterchangeHistoryReader(Func<DatastoreReader> open)
    {
        ArgumentNullException.ThrowIfNull(open);
        this.open = open;
    }

    public IReadOnlyList<InterchangeHistoryEntry> Read(int limit)
    {
        // Zero or a negative limit throws before any reader is opened.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);

        using var reader = this.open();
        var queries = new AuditQueryStore(reader);

        var found = new List<InterchangeHistoryEntry>();
        AddFrom(queries.Query(new AuditQuery
        {
            Action = AuditAction.DataImported,
            Limit = limit,
        }), found);
        AddFrom(queries.Query(new AuditQuery
        {
            Action = AuditAction.DataExported,
            Limit = limit * ExportOverRead,
        }), found);

        // Example: 4 imports and 12 exports with limit 5 give the five newest of all 16 entries.
        return [.. found
            .OrderByDescending(entry => entry.At)
            .Take(limit)];
    }

    private static void AddFrom(
        IReadOnlyList<AuditLogEntry> rows,
        List<InterchangeHistoryEntry> found)
    {
        foreach (var row in rows)
        {
            var entry = InterchangeAuditText.Parse(
                row.Action, row.AfterValue, row.Timestamps.OccurredAtUtc, row.ActorUid);
            // Rows that parse to null are skipped, so the result can hold fewer entries than
            // limit.
            if (entry is { } recorded) found.Add(recorded);
        }
    }
}
