namespace TalroVia.Application.Settings;

// `Written` and `Unchanged` hold setting ids, and the record compares the two
// lists by reference. Both collections are materialised when the outcome is
// returned and never mutated.

public readonly record struct CountryPresetOutcome(
    CountryPresetVerdict Verdict,
    IReadOnlyList<string> Written,
    IReadOnlyList<string> Unchanged,
    string? RefusedSetting)
{
    /// <summary>
    /// False for any verdict other than Applied, even when some settings were already written.
    /// </summary>
    public bool Complete => Verdict == CountryPresetVerdict.Applied;
}
