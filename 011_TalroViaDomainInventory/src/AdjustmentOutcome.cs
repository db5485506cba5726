using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// What <see cref="InventoryManager.CreateAdjustmentAsync" /> decided and wrote in one transaction.
/// </summary>
public readonly record struct AdjustmentOutcome(
    AdjustmentVerdict Verdict,
    Guid DocumentUid = default,
    string DocumentNumber = "",
    int MovedLines = 0,
    int RefusedLine = -1,
    bool Replayed = false,
    Quantity? Available = null)
{
    /// <summary>
    /// Applied holds only for that verdict; a replay still carries its original verdict, with
    /// Replayed set beside it.
    /// </summary>
    public bool Applied => Verdict == AdjustmentVerdict.Applied;
}
