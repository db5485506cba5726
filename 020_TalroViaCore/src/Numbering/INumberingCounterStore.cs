namespace TalroVia.Core.Numbering;

/// <summary>
/// Where the <see cref="NumberingAllocator"/> keeps each series' running counter: one per
/// <see cref="NumberingSeriesKey"/>.
/// </summary>
public interface INumberingCounterStore
{
    /// <summary>The counter held for <paramref name="key"/>, or <see langword="null"/> when the series has issued nothing yet.</summary>
    NumberingCounter? Read(NumberingSeriesKey key);

    /// <summary>Writes <paramref name="counter"/> as the one counter of its key, replacing any earlier one.</summary>
    void Write(NumberingCounter counter);
}
