using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>What <see cref="FireOrderLines.Execute"/> did.</summary>
/// <param name="Verdict">whether there was anything to do.</param>
/// <param name="FiredLines">
/// Exactly the lines that were fired - empty where
/// <see cref="Verdict"/> is <see cref="FireOrderLinesVerdict.NothingToFire"/>.
/// </param>
public readonly record struct FireOrderLinesOutcome(
    FireOrderLinesVerdict Verdict,
    IReadOnlyList<CartLineInput> FiredLines);
