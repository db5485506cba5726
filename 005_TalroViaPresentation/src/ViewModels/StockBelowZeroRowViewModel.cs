using System;
using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One row in the Stock hub's Action View for a product whose on-hand has gone below zero.
///
/// The cause names the specific operation where on-hand crossed zero and, when available, lets the
/// view open that operation's detail.
/// </summary>
/// <param name="ProductUid">Product identifier; the Action View's scroll-restore anchor.</param>
/// <param name="Name">Sorted product name.</param>
/// <param name="Detail">Scan-collapsed SKU / barcode continuation line — supporting only.</param>
/// <param name="Location">
/// Location name; empty when stock isn't tracked per location. Empty (not dash) so the stock-hub
/// filter can tell "unset" apart from the label-only Mixed gate.
/// </param>
/// <param name="OnHand">On-hand as "qty unit" — negative, maroon.</param>
/// <param name="WentBelow">When on-hand crossed zero, locale-formatted; empty only when no crossing
/// is derivable — a row without a trigger still exists because the product is negative now.</param>
/// <param name="Cause">The operation family that dropped on-hand below zero. Empty only when the
/// crossing is not derivable.</param>
/// <param name="CanOpenCause">
/// True when a cause is available for navigation. False renders the row plain.
/// </param>
/// <param name="CauseType">Stored mutation source backing the row Cause.</param>
/// <param name="CauseUid">Stored operation identity backing the row Cause.</param>
/// <param name="CostUsed">Current Product Cost unit price only when cost-expansion truth is
/// unambiguous; otherwise empty. Never the cost at the time of sale and never an average cost.</param>
public sealed record StockBelowZeroRowViewModel(
    Guid ProductUid,
    string Name,
    string Detail,
    string Location,
    string OnHand,
    string WentBelow,
    string Cause,
    bool CanOpenCause,
    StockSourceType CauseType,
    Guid CauseUid,
    string CostUsed)
{
    /// <summary>Whether this row shows a plain cause cell instead of the journal-entry button.</summary>
    public bool ShowsPlainCause => !CanOpenCause;
}
