namespace TalroVia.Presentation.Purchases;

using TalroVia.Domain.Procurement;

/// <summary>Names a receipt line and the box on it whose lot or expiry is unrecorded.</summary>
/// <param name="line">The line the click named.</param>
/// <param name="box">The box to focus, or <see cref="LineBox.Omitted"/> when neither lot nor expiry is missing.</param>
public sealed class LineBoxFocusEventArgs(ReceiptLineViewModel line, LineBox box) : EventArgs
{
    /// <summary>The line the click named.</summary>
    public ReceiptLineViewModel Line { get; } = line ?? throw new ArgumentNullException(nameof(line));

    /// <summary>The box to focus, or <see cref="LineBox.Omitted"/> when neither lot nor expiry is missing.</summary>
    public LineBox Box { get; } = box;

    /// <summary>The event for the finding on the named line: the lot box when the lot is missing, else the expiry box when the expiry is missing.</summary>
    public static LineBoxFocusEventArgs For(ReceiptLineViewModel line, LotExpiryFinding finding)
        => new(line, finding.LotMissing ? LineBox.Lot : finding.ExpiryMissing ? LineBox.Expiry : LineBox.Omitted);
}
