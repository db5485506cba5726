/*
 * Keeps a SQLite index of search terms per entity kind and answers prefix lookups against it.
 * Writes go through the writer's Submit and block until they finish. Reads go through the writer's
 * Read. A prefix lookup becomes a half-open range on the term column, can be filtered by a
 * field-weight bitmask, and reports whether more rows matched than the caller allowed. Replacing a
 * product's terms raises the change signal after the write. The normaliser version row records a
 * device ordinal and a time from the shared stamp.
 */
using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Search;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

public sealed class SqliteSearchIndexStore : ISearchIndexStore
{
    /// <summary>
    /// Matches terms in the half-open range from ?2 up to but not including ?3. Scan binds the
    /// prefix and its computed upper bound to these.
    /// </summary>
    internal const string PrefixScanSql =
        """
        SELECT entity_id, term, weight
        FROM search_term
        WHERE kind = ?1 AND term >= ?2 AND term < ?3;
        """;

    /// <summary>
    /// A row passes only when the bit at position weight in ?4 is set. For example, mask 5 (binary
    /// 101) admits weights 0 and 2 but rejects weight 1.
    /// </summary>
    internal const string MaskedPrefixScanSql =
        """
        SELECT entity_id, term, weight
        FROM search_term
        WHERE kind = ?1 AND term >= ?2 AND term < ?3 AND ((?4 >> weight) & 1) = 1;
        """;

    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;
    private readonly SearchTermsChanged? searchTermsChanged;

    public SqliteSearchIndexStore(
        DatastoreWriter writer,
        IClock clock,
        Func<TimeConfidence> confidence,
        int deviceOrdinal,
        SearchTermsChanged? searchTermsChanged = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.searchTermsChanged = searchTermsChanged;
        // The stamp holds the clock, the confidence source and the device ordinal for the rows
        // WriteNormaliserVersion writes.
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    public void Replace(
        SearchEntityKind kind, Guid entityUid, IReadOnlyList<SearchTermEntry> terms)
    {
        ArgumentNullException.ThrowIfNull(terms);
        // Blocking on the submitted work means the signal below fires only after the terms are
        // stored. If the write fails, the exception surfaces here and the signal is skipped.
        writer
            .Submit(connection => CatalogRead.ReplaceTerms(connection, kind, entityUid, terms))
            .GetAwaiter()
            .GetResult();

        // Only a product's names feed the cashier's typeahead hint; other kinds
        // refresh on the next mount.
        if (kind == SearchEntityKind.Product)
        {
            searchTermsChanged?.Raise();
        }
    }

    public (IReadOnlyList<SearchCandidate> Candidates, bool Truncated) PrefixScan(
        SearchEntityKind kind, string prefix, int maximumCandidates) =>
        Scan(kind, prefix, maximumCandidates, PrefixScanSql, mask: null);

    // A hint source must never match a word the cashier cannot type, so the
    // read carries a bitmask and the field weight becomes a predicate.
    public (IReadOnlyList<SearchCandidate> Candidates, bool Truncated) PrefixScan(
        SearchEntityKind kind, string prefix, int maximumCandidates, SearchWeightMask fields) =>
        fields.IsAll
            // The everything mask filters nothing, so it reuses the plain plan.
            ? Scan(kind, prefix, maximumCandidates, PrefixScanSql, mask: null)
            : Scan(kind, prefix, maximumCandidates, MaskedPrefixScanSql, fields.Bits);

    private (IReadOnlyList<SearchCandidate> Candidates, bool Truncated) Scan(
        SearchEntityKind kind,
        string prefix,
        int maximumCandidates,
        string sql,
        uint? mask)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        // An empty prefix or a non-positive limit returns no candidates and not truncated, without
        // touching the database.
        if (prefix.Length == 0 || maximumCandidates <= 0)
        {
            var empty = (IReadOnlyList<SearchCandidate>)Array.Empty<SearchCandidate>();
            return (empty, false);
        }

        var upperBound = SearchNormaliser.PrefixUpperBound(prefix);
        // With no upper bound the range cannot be formed, so the scan returns empty, just as for
        // an empty prefix.
        if (upperBound is null)
        {
            var empty = (IReadOnlyList<SearchCandidate>)Array.Empty<SearchCandidate>();
            return (empty, false);
        }

        return writer.Read<(IReadOnlyList<SearchCandidate>, bool)>(connection =>
        {
            var candidates = new List<SearchCandidate>();
            var truncated = false;
            var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
            try
            {
                raw.sqlite3_bind_int(statement, 1, (int)kind);
                raw.sqlite3_bind_text(statement, 2, prefix);
                raw.sqlite3_bind_text(statement, 3, upperBound);
                if (mask is { } bits)
                {
                    // Only the masked statement has a fourth parameter; the plain statement takes
                    // three.
                    raw.sqlite3_bind_int64(statement, 4, bits);
                }
                while (SqliteCall.Step(statement, connection.Handle))
                {
                    // The limit is checked after stepping, before reading the row. With a limit of
                    // 3 and 5 matching rows, the fourth step sets truncated and stops, returning 3
                    // candidates. Truncated is true only when at least one extra row exists.
                    if (candidates.Count >= maximumCandidates)
                    {
                        truncated = true;
                        break;
                    }
                    var blob = raw.sqlite3_column_blob(statement, 0);
                    var term = raw.sqlite3_column_text(statement, 1).utf8_to_string();
                    var weight = (SearchTermWeight)raw.sqlite3_column_int(statement, 2);
                    candidates.Add(new SearchCandidate(
                        Uuid7Storage.FromBytes(blob), term, weight));
                }
            }
            finally
            {
                // Finalizing in finally releases the statement even if binding, stepping or
                // reading a column throws.
                raw.sqlite3_finalize(statement);
            }
            return (candidates, truncated);
        });
    }

    public int? ReadNormaliserVersion() =>
        writer.Read(connection =>
        {
            var statement = SqliteCall.PrepareForRead(
                connection.Handle,
                "SELECT normaliser_version FROM search_index_version WHERE id = 0;");
            try
            {
                // If there is no row with id 0, the result is null, meaning no version has been
                // recorded.
                return SqliteCall.Step(statement, connection.Handle)
                    ? raw.sqlite3_column_int(statement, 0)
                    : (int?)null;
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }
        });

    public void WriteNormaliserVersion(int version)
    {
        // Stamped once per call at the writing boundary.
        var effective = stamp.EffectiveUtc;
        // The upsert keeps a single row at id 0. A later call overwrites the version, device
        // ordinal and time in place.
        writer
            .Submit(connection => SecurityRowStamp.Execute(
                connection,
                """
                INSERT INTO search_index_version (id, normaliser_version, device_ordinal, occurred_at_utc)
                VALUES (0, ?1, ?2, ?3)
                ON CONFLICT (id) DO UPDATE SET
                  normaliser_version = excluded.normaliser_version,
                  device_ordinal = excluded.device_ordinal,
                  occurred_at_utc = excluded.occurred_at_utc;
                """,
                statement =>
                {
                    raw.sqlite3_bind_int(statement, 1, version);
                    raw.sqlite3_bind_int(statement, 2, stamp.DeviceOrdinal);
                    SecurityRowStamp.BindNullableInstant(statement, 3, effective);
                }))
            .GetAwaiter()
            .GetResult();
    }
}
