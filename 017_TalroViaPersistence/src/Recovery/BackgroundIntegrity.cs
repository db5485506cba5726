using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Backup;
using TalroVia.Persistence.Engine;
using static System.FormattableString;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Recovery;

/// <summary>
/// The background integrity phases, and nothing else: the audit hash chain, the cached
/// stock positions against the ledger, and SQLite's own consistency check. Their findings
/// are one closed list, so every presentation's switch stays exhaustive.
/// </summary>
public static class BackgroundIntegrity
{
    /// <summary>
    /// Runs one background phase on the writer's read connections, so a slow walk cannot
    /// hold the datastore off the writer.
    ///
    /// A phase that fails is reported rather than carried off as a result: an empty list
    /// is indistinguishable from a datastore that was checked and found sound, and a gap
    /// the operator can see is worth more than an empty result.
    /// </summary>
    /// <param name="datastorePath">
    /// The datastore file. When it is given, the integrity check walks the file through
    /// its own connection; otherwise it runs on the writer's read connection.
    /// </param>
    public static IReadOnlyList<IntegrityFinding> RunOnReads(
        RecoveryPhase phase,
        DatastoreWriter writer,
        string? datastorePath = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // The check runs before the try, so a non-background phase throws to the caller instead of
        // becoming a PhaseFailed finding.
        if (!RecoveryPhases.Background.Contains(phase))
            throw new ArgumentOutOfRangeException(
                nameof(phase), phase, "Only the background phases run on the read connections.");

        try
        {
            // Any background phase other than the two named ones falls through to the integrity
            // check, on its own connection when a path is given and on the read connection
            // otherwise.
            return phase switch
            {
                RecoveryPhase.VerifyAuditChain => writer.ReadInBackground(VerifyAuditChain),
                RecoveryPhase.ReconcilePositions => writer.ReadInBackground(ReconcilePositions),
                _ when datastorePath is not null => WalkOwnConnection(datastorePath),
                _ => writer.ReadInBackground(CheckIntegrity),
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and still propagates; every other failure,
            // including one thrown by ReadInBackground itself outside Guarded, becomes a
            // PhaseFailed finding.
            return [PhaseDidNotComplete(phase, ex)];
        }
    }

    /// <summary>
    /// Walks the file through a connection of its own, off the writer loop.
    /// </summary>
    private static IReadOnlyList<IntegrityFinding> WalkOwnConnection(string datastorePath)
    {
        var report = DatastoreIntegrityCheck.Check(datastorePath);
        // A check that did not run is reported as PhaseFailed, not corruption, because nothing
        // about the file's state is known.
        if (!report.Ran)
            return
            [
                new IntegrityFinding(
                    RecoveryPhase.CheckIntegrity,
                    IntegrityFindingKind.PhaseFailed,
                    $"{RecoveryPhase.CheckIntegrity} did not complete, so nothing it covers has been verified: {report.Detail}"),
            ];

        return report.Sound
            ? []
            :
            [
                new IntegrityFinding(
                    RecoveryPhase.CheckIntegrity,
                    IntegrityFindingKind.DatastoreCorrupt,
                    $"PRAGMA integrity_check returned '{report.Detail}'."),
            ];
    }

    /// <summary>
    /// The finding a phase that did not complete leaves, carrying its exception's type and
    /// message so the presentation has something to put in front of the operator rather
    /// than the knowledge that something broke.
    /// </summary>
    private static IntegrityFinding PhaseDidNotComplete(RecoveryPhase phase, Exception exception)
        => new(phase, IntegrityFindingKind.PhaseFailed,
            $"{phase} did not complete, so nothing it covers has been verified: " +
            $"{exception.GetType().Name}: {exception.Message}");

    /// <summary>
    /// One finding per device whose hash chain no longer verifies.
    /// </summary>
    public static IReadOnlyList<IntegrityFinding> VerifyAuditChain(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        return Guarded(RecoveryPhase.VerifyAuditChain, () =>
        {
            var findings = new List<IntegrityFinding>();
            // Each device's chain is verified separately, so one broken chain yields one finding
            // and does not stop the others being checked.
            foreach (var deviceOrdinal in DeviceOrdinals(connection))
            {
                var verdict = AuditChain.Verify(connection, deviceOrdinal);
                if (!verdict.IsIntact)
                    findings.Add(new IntegrityFinding(
                        RecoveryPhase.VerifyAuditChain,
                        IntegrityFindingKind.AuditChainBroken,
                        $"Device {deviceOrdinal}: chain broken at seq {verdict.FirstBrokenSeq}, " +
                        $"{verdict.RowsVerified} rows verified before it. {verdict.Detail}"));
            }
            return findings;
        });
    }

    /// <summary>One finding per (product, location) whose cached position differs from the ledger sum.</summary>
    public static IReadOnlyList<IntegrityFinding> ReconcilePositions(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        return Guarded(RecoveryPhase.ReconcilePositions, () =>
        {
            var findings = new List<IntegrityFinding>();
            // The LEFT JOIN keeps ledger groups that have no cached position, and the IS NULL test
            // reports them. Positions with no ledger rows at all are never visited, since grouping
            // starts from the ledger.
            var drift = SqliteCall.PrepareForRead(connection.Handle,
                """
                SELECT hex(l.product_uid), hex(l.location_uid),
                       sum(l.qty_delta_e6), sum(l.cost_effect_e4),
                       p.total_qty_e6, p.total_value_e4
                FROM stock_ledger l
                LEFT JOIN stock_position p
                  ON p.product_uid = l.product_uid AND p.location_uid = l.location_uid
                GROUP BY l.product_uid, l.location_uid
                HAVING p.total_qty_e6 IS NULL
                    OR p.total_qty_e6 <> sum(l.qty_delta_e6)
                    OR p.total_value_e4 <> sum(l.cost_effect_e4);
                """);

            try
            {
                // Step is assumed to return false once the rows are done; the finalize in finally
                // runs even when a row read throws, and Guarded then turns that throw into
                // PhaseFailed.
                while (SqliteCall.Step(drift, connection.Handle))
                {
                    var productUid = sqlite3_column_text(drift, 0).utf8_to_string();
                    var locationUid = sqlite3_column_text(drift, 1).utf8_to_string();
                    var ledgerQty = sqlite3_column_int64(drift, 2);
                    var ledgerValue = sqlite3_column_int64(drift, 3);
                    // A NULL cached quantity means no position row exists; it is shown as "absent"
                    // instead of being read as 0, which would hide the difference between a
                    // missing row and a zero stock.
                    var cached = sqlite3_column_type(drift, 4) == SQLITE_NULL
                        ? "absent"
                        : Invariant($"qty {sqlite3_column_int64(drift, 4)}, value {sqlite3_column_int64(drift, 5)}");

                    findings.Add(new IntegrityFinding(
                        RecoveryPhase.ReconcilePositions,
                        IntegrityFindingKind.StockPositionDrifted,
                        Invariant($"Product {productUid} at location {locationUid}: ledger says qty {ledgerQty}, value {ledgerValue}; cache says {cached}.")));
                }
            }
            finally
            {
                sqlite3_finalize(drift);
            }

            return findings;
        });
    }

    /// <summary>
    /// SQLite's own consistency check over the whole file. It catches what the two phases
    /// above cannot reach: a corrupt index, a broken free list, a row that no longer
    /// decodes.
    /// </summary>
    public static IReadOnlyList<IntegrityFinding> CheckIntegrity(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        return Guarded(RecoveryPhase.CheckIntegrity, () =>
        {
            var verdict = SqliteCall.ScalarText(connection.Handle, "PRAGMA integrity_check;");
            // Only the exact, case-sensitive "ok" counts as sound; any other text, or no row at
            // all, is reported as corruption.
            if (string.Equals(verdict, "ok", StringComparison.Ordinal))
                return new List<IntegrityFinding>();

            return new List<IntegrityFinding>
            {
                new IntegrityFinding(
                    RecoveryPhase.CheckIntegrity,
                    IntegrityFindingKind.DatastoreCorrupt,
                    $"PRAGMA integrity_check returned '{verdict ?? "no row"}'."),
            };
        });
    }

    private static List<int> DeviceOrdinals(DatastoreConnection connection)
    {
        var ordinals = new List<int>();
        // Statements are finalized in finally so a failed step leaves no open statement on the
        // shared read connection.
        var statement = SqliteCall.PrepareForRead(connection.Handle,
            "SELECT DISTINCT device_ordinal FROM audit ORDER BY device_ordinal;");
        try
        {
            while (SqliteCall.Step(statement, connection.Handle))
                ordinals.Add(sqlite3_column_int(statement, 0));
        }
        finally
        {
            sqlite3_finalize(statement);
        }
        return ordinals;
    }

    /// <summary>
    /// Returns the findings a phase produced, or the failure report when it could not.
    /// <para>
    /// An exception the phase throws is wrapped rather than allowed to escape, and
    /// <see cref="IntegrityFindingKind.PhaseFailed"/> counts as a finding, which is the
    /// whole reason an empty result from a background phase and a genuinely clean one are
    /// not the same thing.
    /// </para>
    /// </summary>
    private static IReadOnlyList<IntegrityFinding> Guarded(RecoveryPhase phase, Func<IReadOnlyList<IntegrityFinding>> body)
    {
        try
        {
            // Unlike RunOnReads, this catch also takes OperationCanceledException, so a cancelled
            // phase body is reported as PhaseFailed rather than propagated.
            return body();
        }
        catch (Exception ex)
        {
            // Not swallowed: carried home. An exception here is a finding rather than an
            // empty list, and PhaseFailed counts as one, so a phase that could not run is
            // reported as a phase that failed and never as a datastore that is sound.
            return [PhaseDidNotComplete(phase, ex)];
        }
    }
}
