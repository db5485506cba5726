using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Inventory;

// Pattern      : value / result type. The verdict of a distribution write, the documents it
//                wrote, whether it was a replay, and — on a refusal — the refused variant and
//                the quantity that was available.
[EditionFeature(Feature.Inventory)]
public readonly record struct VariantStockDistributionWrite(
    VariantStockDistributionVerdict Verdict,
    IReadOnlyList<Guid>? DocumentUids = null,
    IReadOnlyList<string>? DocumentNumbers = null,
    bool Replayed = false,
    Guid RefusedVariantUid = default,
    Quantity? Available = null)
{
    // True when the verdict is Applied.
    public bool Moved => Verdict == VariantStockDistributionVerdict.Applied;
}
