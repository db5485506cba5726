namespace TalroVia.Application.Printing;

/// <summary>
/// What a receipt marker says happened to the transaction. The enumerator names are the caller's
/// machine-readable vocabulary and key the <c>printReceiptMarker</c> commands; the text shown in the
/// resolved language is owned by the receipt renderer.
/// </summary>
public enum ReceiptMarkerKind
{
    /// <summary>An unaltered copy of a transaction that has already printed once - the original receipt may be handed over, so what comes off the printer is marked rather than mistaken for one.</summary>
    Duplicate = 1,

    /// <summary>The transaction was annulled and never completed.</summary>
    Void = 2,

    /// <summary>An unaltered copy of an annulled transaction.</summary>
    VoidDuplicate = 3,

    /// <summary>A bill rather than a receipt - goods have been handed over but nothing has been paid yet.</summary>
    UnpaidBill = 4,
}
