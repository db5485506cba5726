using TalroVia.Application.Network;
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Network;

/// <summary>
/// This till's own holdings behind a HELLO. The holdings are
/// complete only when at least one stream matched and every matching stream's
/// origin claim is known.
/// </summary>
[EditionFeature(Feature.MultiTill)]
public static class TillHoldingsQuery
{
    /// <summary>
    /// Reads the holdings from the local datastore: the sum of how far behind
    /// every stream of this device (and, when given, this install's epoch) is,
    /// and a count of the baskets it holds as a till.
    /// </summary>
    public static TillHoldings Read(
        DatastoreConnection connection,
        IReadOnlyList<BranchStreamRow> streams,
        int deviceOrdinal,
        long installEpoch = 0)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(streams);
        long behind = 0;
        bool complete = true;
        bool one = false;
        foreach (BranchStreamRow row in streams)
        {
            // An installEpoch of 0 or less matches every epoch of the device; a positive value
            // restricts it to that one install.
            if (row.Stream.DeviceOrdinal != deviceOrdinal
                || (installEpoch > 0 && row.Stream.InstallEpoch != installEpoch))
            {
                continue;
            }

            one = true;
            // When a matching stream's origin claim is unknown, the result is marked incomplete
            // and that stream's lag is left out of the sum.
            if (row.OriginClaimedLatestSeq is null)
            {
                complete = false;
                continue;
            }

            // A missing lag counts as zero.
            behind += row.BehindBy ?? 0;
        }

        // With no matching stream at all, the result is incomplete even though the flag was never
        // cleared.
        return new TillHoldings(behind, HeldBaskets(connection, deviceOrdinal, installEpoch), complete && one);
    }

    private static int HeldBaskets(DatastoreConnection connection, int deviceOrdinal, long installEpoch)
    {
        // The epoch filter follows the same rule as Read, so the basket count and the lag cover
        // the same installs.
        string sql = installEpoch > 0
                         ? "SELECT count(*) FROM held_order_claim WHERE holder_ordinal = ?1 "
                           + "AND holder_epoch = ?2;"
                         : "SELECT count(*) FROM held_order_claim WHERE holder_ordinal = ?1;";
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            raw.sqlite3_bind_int(statement, 1, deviceOrdinal);
            if (installEpoch > 0)
            {
                raw.sqlite3_bind_int64(statement, 2, installEpoch);
            }

            return SqliteCall.Step(statement, connection.Handle) ? raw.sqlite3_column_int(statement, 0) : 0;
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }
}
