namespace TalroVia.Application.Inventory;

/// <summary>
/// The result of asking to void an adjustment; anything but Applied means no stock changed.
/// </summary>
public enum AdjustmentVoidVerdict
{
    /// <summary>The voiding adjustment was posted.</summary>
    Applied,

    /// <summary>No such adjustment.</summary>
    UnknownDocument,

    /// <summary>Already undone, by an earlier void.</summary>
    AlreadyVoided,

    /// <summary>The document named by the void request is itself a void.</summary>
    IsItselfAVoid,

    /// <summary>The document has no lines, so there is nothing to undo.</summary>
    NoLines,

    /// <summary>Refused by the stock-adjustment rule (not enough stock to give back, a sold serial unit, weighed or negative stock).</summary>
    RefusedByAdjustment,

    /// <summary>The active product form refuses the correcting lines.</summary>
    RefusedReason,

    /// <summary>The approver chosen cannot make this void, good as they stand now; named in the reason so the voider knows whose signature to ask for next.</summary>
    RefusedApproverNotEntitled
}
