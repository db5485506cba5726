using TalroVia.Application.Catalog;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Network;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// <see cref="IBarcodeSequenceStore"/> over the shop's own barcode counter, issued through the local
/// sequence grant for <see cref="SequenceKind.Barcode"/>, as the customer code store does for its kind.
/// </summary>
public sealed class SqliteBarcodeSequenceStore : IBarcodeSequenceStore
{
    private readonly DatastoreWriter writer;
    private readonly IClock clock;
    private readonly Func<TimeConfidence> confidence;
    private readonly int deviceOrdinal;

    /// <summary>Creates the store over an owned datastore writer.</summary>
    public SqliteBarcodeSequenceStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        this.writer = writer;
        this.clock = clock;
        this.confidence = confidence;
        this.deviceOrdinal = deviceOrdinal;
    }

    /// <summary>Issues the next barcode number under <paramref name="prefix"/>; refused without a grant for this device.</summary>
    public SequenceIssue AllocateNext(string prefix)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        // The issue runs on the writer queue, so two callers never take the same number.
        return writer.Submit(connection =>
        {
            DeviceRecord? self = new DeviceRegistry(connection).ReadSelf();
            if (self is null)
            {
                return SequenceIssue.Refused(SequenceIssueVerdict.NotGranted);
            }

            return new SequenceGrantAllocator(connection, clock, confidence, deviceOrdinal)
                .IssueNext(self.Ordinal, self.InstallEpoch, SequenceKind.Barcode, prefix);
        }).GetAwaiter().GetResult();
    }
}
