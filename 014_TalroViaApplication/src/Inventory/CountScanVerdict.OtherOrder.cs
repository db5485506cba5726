using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The result of scanning one code during a count.
/// </summary>
[EditionFeature(Feature.StockCount)]
public enum CountScanVerdict
{
    /// <summary>
    /// The scan was not recorded.
    /// </summary>
    Ignored = 1,
    /// <summary>
    /// The scan was added to the count.
    /// </summary>
    Recorded,
    /// <summary>The code matched nothing at all — wrong box, or nothing in line for that barcode.</summary>
    Unresolved,
    /// <summary>The code matched a Value product, which a stock count never takes — only Goods and Raw Material have a shelf.</summary>
    OutOfScope,
    /// <summary>Nothing of this shop is counting right now — open one first.</summary>
    NoOpenSheet,
    /// <summary>
    /// The count could not be reached just then.
    /// </summary>
    Unavailable,
    /// <summary>A box or tin a batch has, scanned on a count that counts those apart — ask which batch.</summary>
    NeedsBatch
}
