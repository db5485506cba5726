using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Network;
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// The pending upstream writes no expected peer has acknowledged, gone from the outbox rather than
/// compacted beside it.
///
/// <para>
/// The compactor reports how many rows it removed and never names them, so a head computed before a
/// pass is evaluated against rows the pass has already taken. This reads the outbox itself, once, and
/// decides every row against the acknowledgements this device holds.
/// </para>
/// </summary>
[EditionFeature(Feature.MultiBranch)]
public sealed class SqliteUpstreamSettlement
{
    /// <summary>Rows read per statement, so a backlog never trades memory for the wait on the writer.</summary>
    public const int PassSize = 256;

    private readonly DatastoreConnection connection;

    public SqliteUpstreamSettlement(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        this.connection = connection;
    }

    /// <summary>
    /// Emits an acknowledgement the branch has received but not yet written, then removes every upstream
    /// row the recorded acknowledgements discharge.
    /// </summary>
    public UpstreamDischargeOutcome Settle(
        BranchRole role,
        ExpectedPeer? peer,
        long acknowledgedThrough,
        long atUtc)
    {
        // A device that isn't a branch has no peers of its own, so without a heard peer it has
        // nothing to settle.
        if (role != BranchRole.Coordinator && peer is null)
        {
            return default;
        }

        var registry = new DeviceRegistry(connection);
        var self = registry.ReadSelf();
        // An ordinal or install epoch below 1 means this device has no stream identity yet. No
        // outbox row can be matched to it, so nothing is discharged.
        if (self is null || self.Ordinal < 1 || self.InstallEpoch < 1)
        {
            return default;
        }

        var cursors = new SqliteSyncCursorStore(connection);
        // The heard acknowledgement is recorded before the discharge head is computed, so the same
        // pass can already clear rows up to acknowledgedThrough.
        if (peer is { } heard && acknowledgedThrough > 0)
        {
            cursors.Advance(
                new TalroVia.Core.Sync.OplogCoordinate(heard.DeviceOrdinal, heard.InstallEpoch, acknowledgedThrough),
                SyncDirection.Outbound,
                atUtc);
        }

        // A branch expects every registered peer in its branch. Any other role expects only the
        // peer it heard from.
        var expected = ExpectedOf(role, peer, registry, self.BranchUid);
        // Each cursor is read after the advance above, so the newly heard position counts toward
        // the shared head.
        var acknowledged = UpstreamDischarge.AcknowledgedByAll(
            expected,
            peerExpect => cursors.Read(peerExpect.DeviceOrdinal, peerExpect.InstallEpoch, SyncDirection.Outbound).Seq);

        var self_ = new StreamIdentity(self.Ordinal, self.InstallEpoch);
        var outbox = new OutboxRepository(connection);
        var discharged = 0;
        var outstanding = 0;
        LanUpstreamItem decoded = default;
        // Pending rows are read PassSize at a time until a pass comes back short. Each pass skips
        // the rows earlier passes left pending, so a backlog behind them is still settled.
        IReadOnlyList<OutboxItem> pass;
        var examined = 0;
        do
        {
            pass = outbox.ReadPending(PassSize, examined - discharged);
            examined += pass.Count;
            foreach (var item in pass)
            {
                if (item.Kind != OutboxKind.LanUpstream)
                {
                    continue;
                }

                if (!LanUpstreamItem.TryDecode(item.Payload, out decoded))
                {
                    // A payload that won't decode is counted as outstanding and left in the outbox,
                    // never removed.
                    outstanding++;
                    continue;
                }

                if (UpstreamDischarge.IsDischarged(decoded.Coordinate, self_, acknowledged))
                {
                    outbox.MarkDone(item.Uid);
                    discharged++;
                }
                else
                {
                    outstanding++;
                }
            }
        }
        while (pass.Count == PassSize);

        return new UpstreamDischargeOutcome(
            peer is null ? 0 : acknowledgedThrough,
            expected.Count,
            discharged,
            outstanding);
    }

    private static IReadOnlyList<ExpectedPeer> ExpectedOf(
        BranchRole role,
        ExpectedPeer? peer,
        DeviceRegistry registry,
        Guid branchUid)
    {
        if (role != BranchRole.Coordinator)
        {
            return peer is { } heard ? [heard] : Array.Empty<ExpectedPeer>();
        }

        var expected = new List<ExpectedPeer>();
        // A branch with no registered peers gets an empty expected list. How that affects
        // discharge depends on AcknowledgedByAll.
        expected.AddRange(registry.ReadBranchPeers(branchUid).Select(row => new ExpectedPeer(row.Ordinal, row.InstallEpoch)));
        return expected;
    }
}

/// <summary>What a settlement pass did, for the diagnostic surface.</summary>
[EditionFeature(Feature.MultiBranch)]
public readonly record struct UpstreamDischargeOutcome(
    long Acknowledged,
    int Expected,
    int Discharged,
    int Outstanding);
