using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Inventory;

/// <summary>What became of one scanned code on a count sheet.</summary>
[EditionFeature(Feature.StockCount)]
public enum CountScanVerdict
{
    /// <summary>The product was counted onto the sheet.</summary>
    Recorded,

    /// <summary>The code named no product at all.</summary>
    Unresolved,

    /// <summary>The product was found, but it has no line on this sheet.</summary>
    OutOfScope,

    /// <summary>
    /// The product has several lines on the sheet, one per batch, and the scan alone does
    /// not say which is meant. The counter is asked.
    /// </summary>
    NeedsBatch,

    /// <summary>The sheet is not open, or stopped being open between reading it and recording.</summary>
    NoOpenSheet,

    /// <summary>No actor to authorize the read as, or the scan could not be resolved to a quantity.</summary>
    Unavailable,

    /// <summary>The code or product given was empty.</summary>
    Ignored,
}
