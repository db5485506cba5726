using TalroVia.Core.Quantities;

namespace TalroVia.Application.Inventory;

/// <summary>The adjustments an editing screen and the adjustment list read — own positions of the undo and void rules, superseded documents included, text in the reading language.</summary>
public interface IAdjustmentHistory
{
    /// <summary>The head of every adjustment chain — re-keyed and voided originals included — newest first, up to <paramref name="limit"/>. Each row is one chain's own record, never a fragment, and the read names no product: it lists documents, not the lines inside them — the detail is one item's own history (AddressBook.cs MakeTiles' idiom).</summary>
    IReadOnlyList<AdjustmentDocumentView> Recent(Guid locationUid, int limit);
    /// <summary>
    /// Returns null when no adjustment has that uid.
    /// </summary>
    AdjustmentDocumentView? Find(Guid uid);
    /// <summary><paramref name="baseUnitOf"/> names the count's (or undo's) own unit the same way the catalogue reads do, rather than this read holding a Product handle of its own.</summary>
    IReadOnlyList<AdjustmentLineView> LinesOf(Guid uid, Func<Guid, Unit> baseUnitOf);
}
