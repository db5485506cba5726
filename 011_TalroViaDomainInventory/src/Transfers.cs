using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Inventory;

/// <summary>A transfer's receipt: the transfer it is for and the lines that arrived.</summary>
[EditionFeature(Feature.Inventory)]
public sealed record TransferReceipt(Guid TransferUid, IReadOnlyList<TransferReceiptLine> Lines)
{
  /// <summary>The received lines; a null list reads as empty.</summary>
  public IReadOnlyList<TransferReceiptLine> Lines { get; init; } = Lines ?? Array.Empty<TransferReceiptLine>();
}

/// <summary>
/// A transfer service operation's answer: the verdict, the transfer and its document number and status, how many
/// lines moved, and — for a refusal — which product (and batch, where the batch is short) was refused and what was available.
/// </summary>
[EditionFeature(Feature.Inventory)]
public readonly record struct TransferOutcome(
  TransferVerdict Verdict,
  Guid TransferUid = default,
  string DocumentNumber = "",
  TransferStatus Status = TransferStatus.InTransit,
  int LinesMoved = 0,
  Guid RefusedProductUid = default,
  Quantity? Available = null,
  Guid? RefusedBatchUid = null
);
