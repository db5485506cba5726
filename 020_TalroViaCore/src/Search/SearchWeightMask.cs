namespace TalroVia.Core.Search;

/// <summary>
/// Which of the catalogue's <see cref="SearchTermWeight"/> values one search is willing to answer for
/// ("the mask as the orchestrator sees it — which product property any visible search term
/// can be scored against").
/// </summary>
/// <remarks>
/// <para>
/// A mask is one <see langword="uint"/>, bit <c>n</c> meaning weight <c>n</c>. The catalogue sends one
/// bit, the live answerability sweep sends all of them.
/// </para>
/// <para>
/// The type is bounded at 32 weights. Callers name weights through <see cref="All"/> and <see cref="Of"/>
/// rather than through bit positions.
/// </para>
/// </remarks>
public readonly record struct SearchWeightMask(uint Bits)
{
    /// <summary>The raw mask; bit <c>n</c> enables weight <c>n</c>.</summary>
    public uint Bits { get; init; } = Bits;

    /// <summary>A mask admitting every weight — the live answerability sweep's mask.</summary>
    public static SearchWeightMask All => new(uint.MaxValue);

    /// <summary>True for <see cref="All"/>, the one mask that restates the unfiltered search exactly.</summary>
    public bool IsAll => Bits == uint.MaxValue;

    /// <summary>
    /// A mask admitting exactly <paramref name="weights"/> and no others. Order and duplicates are immaterial,
    /// matching the wire's set semantics.
    /// </summary>
    public static SearchWeightMask Of(params SearchTermWeight[] weights)
    {
        // A null array is refused; an empty one yields the mask that admits nothing, bits 0.
        ArgumentNullException.ThrowIfNull(weights);

        uint bits = 0;
        foreach (SearchTermWeight weight in weights)
        {
            // Shift counts are taken modulo 32 for a uint, so a weight of 33 would set bit 1; the
            // type is bounded at 32 weights for this reason. Example: weights 0 and 3 give bits
            // 0b1001, which is 9.
            bits |= 1u << (int)weight;
        }

        return new SearchWeightMask(bits);
    }

    /// <summary>Whether the orchestrator admits items indexed under this weight.</summary>
    public bool Admits(SearchTermWeight weight) => (Bits >> (int)weight & 1u) == 1u;
}
