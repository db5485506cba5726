using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>The parsed file: the rows the storekeeper left to count, or the reason it would not be read.</summary>
[EditionFeature(Feature.Inventory)]
public readonly record struct CountFileReadResult(
    CountFileVerdict Verdict,
    IReadOnlyList<CountFileRow> Rows,
    int RowNumber = 0,
    string Code = "")
{
    /// <summary>
    /// Builds a failed read with no rows, so Lines is empty whenever Ok is false; rowNumber and
    /// code say where reading stopped and why.
    /// </summary>
    public static CountFileReadResult Faulted(CountFileVerdict verdict, int rowNumber, string code = "")
        => new(verdict, Array.Empty<CountFileRow>(), rowNumber, code);

    /// <summary>Null-safe across the record's compiler default.</summary>
    public IReadOnlyList<CountFileRow> Lines { get => Rows ?? Array.Empty<CountFileRow>(); }

    /// <summary>
    /// Only the Read verdict counts as success; every other verdict is a refusal.
    /// </summary>
    public bool Ok { get => Verdict == CountFileVerdict.Read; }
}
