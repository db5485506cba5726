namespace TalroVia.Presentation.Purchases;

/// <summary>
/// One goods received row on the purchase window the shop owner reads.
/// </summary>
public sealed record GoodsReceivedRowViewModel(
    Guid Uid,
    string Number,
    string When,
    string Supplier,
    string Source,
    string What,
    string MoreText,
    string Worth,
    string Bill,
    bool IsWaiting,
    string WaitingText,
    bool IsVoided,
    string VoidedText,
    string NoBillText,
    // The id of the supplier bill this receipt was typed from, or null when the
    // receipt has no bill link.
    Guid? BillLinkUid = null,
    // The open name of the linked bill; empty when there is no link.
    string OpenBillName = "")
{
    /// <summary>
    /// An empty bill string means no bill of any kind.
    /// </summary>
    public bool HasBill => Bill.Length > 0;

    /// <summary>
    /// True when the bill column shows plain text rather than a link: a bill string with no linked
    /// bill id behind it.
    /// </summary>
    public bool IsBillText => HasBill && BillLinkUid is null;

    public bool HasMore => MoreText.Length > 0;

    /// <summary>
    /// The missing-bill marker appears only when the receipt is neither voided nor waiting and its
    /// bill text is empty.
    /// </summary>
    public bool ShowsNoBill => !IsVoided && !IsWaiting && Bill.Length == 0;
}
