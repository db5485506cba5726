/*
 * Exposes a clock-correction journal whose calls all go through one DatastoreWriter. Appends are
 * submitted as writer jobs and waited on, while reads use the writer's Read path. Each call builds
 * a fresh SqliteClockCorrectionJournal on the connection it is handed.
 */
namespace TalroVia.Persistence.Stores;

using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;

/// <summary>
/// The clock-correction journal served by the single <see cref="DatastoreWriter"/>.
/// </summary>
public sealed class WriterClockCorrectionJournal : IClockCorrectionJournal
{
    private readonly DatastoreWriter writer;

    public WriterClockCorrectionJournal(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    public ClockCorrectionRecord Append(ClockCorrectionEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Blocks the calling thread until the submitted append finishes and returns its record.
        // GetResult rethrows a failure from the job as its own exception rather than wrapped.
        return writer.Submit(connection =>
                new SqliteClockCorrectionJournal(connection).Append(entry))
            .GetAwaiter().GetResult();
    }

    public IReadOnlyList<ClockCorrectionRecord> ReadMostRecent(int deviceOrdinal, int maximumEntries) =>
        writer.Read(connection => new SqliteClockCorrectionJournal(connection)
            .ReadMostRecent(deviceOrdinal, maximumEntries));

    public IReadOnlyList<ClockCorrectionRecord> ReadRange(
        int deviceOrdinal, long firstSequence, long lastSequence) =>
        writer.Read(connection => new SqliteClockCorrectionJournal(connection)
            .ReadRange(deviceOrdinal, firstSequence, lastSequence));
}
