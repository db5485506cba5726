using TalroVia.Core.Idempotency;
using TalroVia.Core.Identity;
using TalroVia.Core.Sync;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using static TalroVia.Persistence.Recovery.OperationDocumentRoots;

namespace TalroVia.Persistence.Recovery;

/// <summary>
/// Reconstructs, from the local database alone, the outcome of every operation that never reached
/// DONE.
/// </summary>
/// <remarks>
/// An operation whose root cannot be identified gets no rule applied at all and is refused rather than
/// classified by a guess. This class writes nothing.
/// </remarks>
public static class OperationClassifier
{
    /// <summary>
    /// One entry per <c>operation</c> row still open, in ascending uid order. Empty unless the datastore
    /// stopped with an operation open.
    /// </summary>
    public static IReadOnlyList<ClassifiedOperation> ClassifyOpen(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // All open rows are buffered first, so the point lookups below do not step a second
        // statement while this one is still active.
        var open = new List<(OperationKey Key, DateTimeOffset OccurredAtUtc, OplogEntityKind? Kind)>();
        using (var statement = SqliteCall.PrepareForRead(connection.Handle, """
            SELECT o.uid, o.occurred_at_utc, o.kind
            FROM operation o
            WHERE o.state = 1
            ORDER BY o.uid;
            """))
        {
            while (SqliteCall.Step(statement, connection.Handle))
            {
                var key = OperationKey.FromStoredValue(Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)));
                var occurredAt = FromEpochMicroseconds(raw.sqlite3_column_int64(statement, 1));
                OplogEntityKind? kind = raw.sqlite3_column_type(statement, 2) == raw.SQLITE_NULL
                    ? null
                    : (OplogEntityKind)raw.sqlite3_column_int(statement, 2);
                open.Add((key, occurredAt, kind));
            }
        }
        var classified = new List<ClassifiedOperation>(open.Count);
        foreach (var (key, openedAt, kind) in open)
        {
            // An operation recorded with no entity kind is treated as a sale; one recorded with a kind
            // that has no document root is refused below rather than guessed at.
            var kindValue = kind ?? OplogEntityKind.Sale;
            var root = For(kindValue);
            if (root is null)
            {
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"Operation {key.Value} is recorded with kind {(int)kindValue}, which this build has no operation-document root for. Classifying it as Sale would be an unfounded guess (ADR-0099); this is SYN-REC-008's corruption path, not a silent default."));
            }
            classified.Add(ClassifyAgainst(connection, key, openedAt, root));
        }
        return classified;
    }

    // One point lookup against the table the operation's kind names.
    private static ClassifiedOperation ClassifyAgainst(
        DatastoreConnection connection, OperationKey key, DateTimeOffset openedAt, OperationDocumentRoot root)
    {
        // If a root has no business-number column, the SELECT still returns two columns, and the
        // second is always NULL.
        var businessNumberColumn = root.BusinessNumberColumn ?? "NULL";
        // Table and column names are interpolated from the root definition. Only the operation key
        // is bound as a parameter.
        var sql =
            $"""
            SELECT {root.DocumentUidColumn}, {businessNumberColumn}
            FROM {root.Table}
            WHERE operation_uid = ?1;
            """;
        using var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        var keyBytes = new byte[16];
        Uuid7Storage.WriteBytes(key.Value, keyBytes);
        raw.sqlite3_bind_blob(statement, 1, keyBytes);
        // No row in the root table means the document was never written, so the operation counts
        // as not completed.
        if (!SqliteCall.Step(statement, connection.Handle))
        {
            return new ClassifiedOperation(key, OperationVerdict.NotCompleted, openedAt, null, null, false, root.Kind);
        }
        // Only the first matching row is read. A row found means the document exists, which is the
        // Completed verdict.
        Guid? documentUid = Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0));
        // A NULL business number reads as null.
        var sequenceNumber = raw.sqlite3_column_type(statement, 1) == raw.SQLITE_NULL
            ? null
            : raw.sqlite3_column_text(statement, 1).utf8_to_string();
        return new ClassifiedOperation(
            key, OperationVerdict.Completed, openedAt, documentUid, sequenceNumber, true, root.Kind);
    }

    private static DateTimeOffset FromEpochMicroseconds(long microseconds) =>
        DateTimeOffset.FromUnixTimeMilliseconds(microseconds / 1000);
}
