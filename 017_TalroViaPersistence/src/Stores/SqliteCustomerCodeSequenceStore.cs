using System;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Network;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// <see cref="ICustomerCodeSequenceStore"/> over the customer number's own counter, issued through
/// the local sequence grant for <see cref="SequenceKind.CustomerCode"/>.
/// </summary>
public sealed class SqliteCustomerCodeSequenceStore : ICustomerCodeSequenceStore
{
    private readonly DatastoreWriter writer;
    private readonly IClock clock;
    private readonly Func<TimeConfidence> confidence;
    private readonly int deviceOrdinal;

    /// <summary>Creates the store over an owned datastore writer.</summary>
    public SqliteCustomerCodeSequenceStore(
        DatastoreWriter writer,
        IClock clock,
        Func<TimeConfidence> confidence,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        this.writer = writer;
        this.clock = clock;
        this.confidence = confidence;
        this.deviceOrdinal = deviceOrdinal;
    }

    /// <summary>Issues the next number tagged with the active prefix.</summary>
    public SequenceIssue AllocateNext(string prefix)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        // Submit goes through the writer queue and blocks the caller until the issue commits, so
        // two callers cannot take the same number.
        return writer.Submit(connection => Issue(connection, prefix, take: true)).GetAwaiter().GetResult();
    }

    /// <summary>Reads what the next issue would use through the same installation and prefix rule.</summary>
    public SequenceIssue PeekNext(string prefix)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        // Peek uses the same Submit path so it sees the same installation and prefix state an
        // issue would use, without taking the number.
        return writer.Submit(connection => Issue(connection, prefix, take: false)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// take selects IssueNext, which consumes a number, or PeekNext, which only reports it; both
    /// run the same identity check first.
    /// </summary>
    private SequenceIssue Issue(DatastoreConnection connection, string prefix, bool take)
    {
        // The device identity precedes every issue.
        DeviceRecord? self = new DeviceRegistry(connection).ReadSelf();
        // Without a self record there is no ordinal or install epoch to scope the grant, so the
        // call is refused instead of throwing.
        if (self is null)
        {
            return SequenceIssue.Refused(SequenceIssueVerdict.NotGranted);
        }

        // The constructor's deviceOrdinal goes to the allocator, while the issue itself is keyed
        // by the registry's self.Ordinal and InstallEpoch.
        SequenceGrantAllocator allocator = new(connection, clock, confidence, deviceOrdinal);
        return take
            ? allocator.IssueNext(self.Ordinal, self.InstallEpoch, SequenceKind.CustomerCode, prefix)
            : allocator.PeekNext(self.Ordinal, self.InstallEpoch, SequenceKind.CustomerCode, prefix);
    }
}
