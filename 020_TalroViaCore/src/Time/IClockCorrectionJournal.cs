namespace TalroVia.Core.Time;

/// <summary>
/// The append-only journal of what happened to each device's high-water mark — the chain that
/// makes the minimum-time floor auditable after the fact.
/// </summary>
/// <remarks>
/// The journal, not the entry, decides order: each append is given the next
/// <see cref="ClockCorrectionRecord.Sequence"/>, which survives a clock jump where the recorded
/// timestamps would not.
/// </remarks>
public interface IClockCorrectionJournal
{
    /// <summary>Appends an entry and returns it with the sequence number the journal gave it.</summary>
    ClockCorrectionRecord Append(ClockCorrectionEntry entry);

    /// <summary>
    /// The device's most recent entries, newest first, at most <paramref name="maximumEntries"/> of them.
    /// </summary>
    IReadOnlyList<ClockCorrectionRecord> ReadMostRecent(int deviceOrdinal, int maximumEntries);

    /// <summary>The device's entries whose sequence lies between the two bounds, both inclusive, in sequence order.</summary>
    IReadOnlyList<ClockCorrectionRecord> ReadRange(int deviceOrdinal, long firstSequence, long lastSequence);
}
