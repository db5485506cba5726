namespace TalroVia.Application.Inventory;

/// <summary>
/// Whether an adjustment has been undone. The record is kept either way —
/// voiding does not erase the document.
/// </summary>
public enum AdjustmentStatus
{
    /// <summary>Posted, and not undone.</summary>
    Posted = 1,

    /// <summary>Undone by another adjustment; that one is the correcting document.</summary>
    Voided = 2,

    /// <summary>An adjustment that displaces another one — itself a document column, not a timing fact.</summary>
    Void = 3
}
