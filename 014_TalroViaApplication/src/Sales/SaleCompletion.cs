using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;

namespace TalroVia.Application.Sales;

/// <summary>
/// What selling a basket left behind: the finalisation verdict, the printable receipt and its
/// hand-off to the printer, and whether the basket came off the screen.
/// </summary>
public readonly record struct SaleCompletionResult(
  SaleFinalisationResult Finalisation,
  FinalisedDocumentReceipt? Receipt,
  SaleReceiptHandoff? Handoff,
  bool CartCleared)
{
  /// <summary>A document was written for this sale.</summary>
  public bool IsCompleted => Finalisation.HasDocument;

  /// <summary>
  /// True when the sale was refused before anything was written, so the cashier still has the
  /// basket to retry; read straight from the finalisation verdict.
  /// </summary>
  public bool IsCartIntact => Finalisation.IsCartIntact;

  /// <summary>The sale was written and the basket is empty for the next customer.</summary>
  public bool IsReadyForNextCustomer => IsCompleted && CartCleared;
}

/// <summary>
/// Selling a basket — the till's own act and the onward trail it leaves.
/// </summary>
/// <remarks>
/// <para>
/// The POS computes no totals of its own (ADR-0008), so <see cref="ISaleFinalisation"/>
/// does the arithmetic and the write and this operation only decides what the cashier
/// is shown. Its branches are the three questions the cashier is tapping a button over:
/// did the build get past VNPT (it may be refused — a gap, a tax-code loss, a standing
/// Suspended), did a document get written (VNPT is a second door, and a failed first
/// issue hangs up rather than writing anywhere), and — because the store prints its own
/// 80 mm strip off the document — whether that strip is on the printer or waiting to be.
/// </para>
/// <para>
/// One behaviour that is easy to miss: the basket comes off the screen only when something
/// was WRITTEN, whatever the printer then does with it. A printer that is whirring mid-sale
/// is still strictly better than a cashier with a cleared screen and an invoice that does
/// not exist. On a refusal (<c>HasDocument</c> false) the cart is simply left where it was.
/// </para>
/// <para>
/// This operation sits inside the <see cref="GuardedOperation{TRequest,TResult}"/>
/// spine, so its audit record is not optional and cannot be routed around — any method
/// that reaches for <see cref="ISaleFinalisation"/> directly instead of through here
/// leaves no record behind.
/// </para>
/// <para>
/// <b>Governance posture (ADR-0013), equal to <see cref="SaleConfirmation"/>.</b> PC-1 row 14
/// records the decision as gated + LIC-ENT-004: the cliff is <c>sale.paid</c>, which
/// <see cref="SaleFinalisation"/> evaluates at the finalisation seam. The
/// <see cref="NoEntitlementCheckAttribute"/> records that this operation has no separate
/// gate — not that selling is free. The <c>None</c> <see cref="GuardedOperation{TRequest,TResult}.Originates"/>
/// override is why this type does not need to carry <c>IOperationBlockCheck</c>:
/// origination is refused only for operations that originate business records.
/// </para>
/// </remarks>
[NoEntitlementCheck("LIC-ENT-004, PC-14")]
public sealed class SaleCompletion : GuardedOperation<SaleCompletionRequest, SaleCompletionResult>
{
  private readonly ISaleFinalisation _finalisation;
  private readonly ISaleReceiptHandoff _receipts;
  private readonly ITradeInAdmission? _tradeIns;

  public SaleCompletion(
    ISaleFinalisation finalisation,
    ISaleReceiptHandoff receipts,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid,
    ITradeInAdmission? tradeIns = null)
    : base(audit, branchUid, registerUid)
  {
    // The trade-in admission service is the only optional dependency; these two are required
    // because every sale uses them.
    ArgumentNullException.ThrowIfNull(finalisation);
    ArgumentNullException.ThrowIfNull(receipts);

    _finalisation = finalisation;
    _receipts = receipts;
    _tradeIns = tradeIns;
  }

  /// <summary>
  /// The base spine checks this permission before ExecuteAsync runs, so a cashier without
  /// SalesCreate never reaches the trade-in check or the write.
  /// </summary>
  protected override PermissionKey RequiredPermission => Permissions.SalesCreate;

  /// <summary>Selling validates the tendered money; it does not originate a business record itself.</summary>
  protected override OriginationClass Originates => OriginationClass.None;

  protected override AuditEntityType RefusedEntityType => AuditEntityType.Sale;

  protected override async Task<SaleCompletionResult> ExecuteAsync(
    UserActor actor,
    SaleCompletionRequest request,
    CancellationToken cancellationToken)
  {
    // The draft, cart and undo are read once up front, so every branch below works on the same
    // cart instance the caller passed.
    ArgumentNullException.ThrowIfNull(request);
    SaleDraft draft = request.Draft;
    ISalesCart cart = request.Cart;
    UndoHistory? undo = request.Undo;

    // Trade-in acceptance is checked immediately before the core write; with no admission
    // service at all, a basket carrying trade-ins is refused.
    if (draft.TradeIns.Count > 0)
    {
      // With no admission service configured, any trade-in makes the sale fail rather than go
      // through unchecked, so a basket without trade-ins is the only kind such a till can sell.
      SaleFinalisationVerdict? refusal = _tradeIns is null
        ? SaleFinalisationVerdict.RefusedTradeInUnavailable
        : await _tradeIns.CheckAsync(actor, draft, cancellationToken).ConfigureAwait(false);

      // A non-null verdict from the admission check is a refusal; the sale never reaches the core
      // write, so no ledger, stock or document change happens and the cart stays as it was.
      if (refusal is { } verdict)
        return new SaleCompletionResult(SaleFinalisationResult.Refused(
          verdict, draft.Currency), Receipt: null, Handoff: null, CartCleared: false);
    }

    // Everything consequential — the ledgers, the stock, VNPT — lives behind the seam.
    SaleFinalisationResult finalisation = await _finalisation.FinaliseAsync(
      draft, actor.UserUid, cancellationToken).ConfigureAwait(false);

    // No document means the write was refused or never happened; returning here before any cart or
    // undo change is what keeps the basket intact for another pass.
    if (!finalisation.HasDocument)
      return new SaleCompletionResult(finalisation, Receipt: null, Handoff: null, CartCleared: false);

    // ADR-0012: a non-VNPT till completed its sale with no printable document — the basket
    // comes off the screen at the same correctness standard as a printed sale, so the next
    // customer starts from an empty cart.
    if (!finalisation.HasPrintableDocument)
    {
      cart.Clear();
      undo?.Clear();
      return new SaleCompletionResult(finalisation, Receipt: null, Handoff: null, CartCleared: true);
    }

    // Built only once a printable document exists, so the receipt always reflects what was written
    // rather than the draft alone.
    FinalisedDocumentReceipt receipt = SaleReceipts.For(draft, finalisation);
    // HandOff absorbs every exception, so the cart is always cleared below once a document exists,
    // whether or not anything reached paper.
    SaleReceiptHandoff handoff = HandOff(receipt);

    // Clearing comes after the hand-off, so a slow printer delays the empty screen but cannot stop
    // it.
    cart.Clear();
    // The undo history is cleared with the cart so an undo cannot restore lines from a sale that
    // is already written.
    undo?.Clear();

    return new SaleCompletionResult(finalisation, receipt, handoff, CartCleared: true);
  }

  /// <summary>
  /// The printer is the one part of this operation that must never fail it: refusing an
  /// already-written sale because a cosmetic device was offline would be a far worse
  /// outcome than a sale with nothing on paper. So the hand-off is attempted here, once,
  /// and everything it could possibly raise is absorbed into the result it returns.
  /// </summary>
  private SaleReceiptHandoff HandOff(FinalisedDocumentReceipt receipt)
  {
    try
    {
      // Called exactly once; there is no retry here, so any retry of printing has to come from the
      // returned hand-off.
      return _receipts.Hand(receipt);
    }
    catch (Exception fault)
    {
      // "The document could not be read back" and "the dispatcher fell over" both leave the
      // same trace as every other failure in the suite.
      Faults.Report(fault, "SaleCompletion.HandOff");

      // One receipt, one printer — if dispatch does not even return, there is no slip.
      return new SaleReceiptHandoff(
        Enqueued: false, JobUid: Guid.Empty, TargetName: string.Empty, DrawerRequested: false, UnrepresentableCharacters: 0, Failure: fault);
    }
  }
}

/// <summary>
/// What a payment submit resolved to, once package entitlement (INV-07a) is enforced.
/// </summary>
/// <param name="Accepted">
/// The operation was admitted and reached its verdict. <c>false</c> means the payment gate
/// refused — and the cashier holds the tender for another pass rather than losing it.
/// </param>
/// <param name="Completion">`null` when refused at the gate.</param>
public readonly record struct SaleConfirmationOutcome(bool Accepted, SaleCompletionResult? Completion);

/// <summary>
/// The cashier's press of the payment button — the one place the package entitlement is
/// enforced at payment submission (INV-07a), rather than each presentation host deciding to
/// consult the guard.
/// </summary>
/// <remarks>
/// <para>
/// The gate is not bolted on here; it is <see cref="SaleCompletion"/>'s own, which declares a
/// cliff and rides the shared spine like every other guarded write (INV-07). This type's job
/// is the other half of the contract: the cashier must <i>see</i> a refusal without losing
/// the sale.
/// </para>
/// <para>
/// Not static and stateless on purpose. A payment submit runs asynchronously, so a second
/// press can arrive while the first is still in flight; the latch here is what stops one
/// basket being completed twice, and it is held by the surface's lifetime. After the sale
/// completes it stays disabled until the surface is replaced: the basket is spent, and a
/// surface that admitted a second press would be racing its own predecessor.
/// </para>
/// </remarks>
[NoEntitlementCheck("LIC-ENT-004, PC-14")]
public sealed class SaleConfirmation
{
  private readonly SaleCompletion _completion;
  /// <summary>
  /// Not thread-safe by itself: the latch is set and cleared without locking, so it separates
  /// presses that pass through this instance one after another, such as UI presses on a single
  /// dispatcher.
  /// </summary>
  private bool _inFlight;

  public SaleConfirmation(SaleCompletion completion)
  {
    ArgumentNullException.ThrowIfNull(completion);
    _completion = completion;
  }

  /// <summary>Whether a payment is admitted right now.</summary>
  /// <remarks>
  /// A surface binds this rather than reading it at press time — so one shared commit button
  /// dims while a sale is already in flight.
  /// </remarks>
  public bool IsEnabled => !_inFlight && !HasCompleted;

  /// <summary>
  /// Whether this confirmation has already produced a completed sale — i.e. the basket it was
  /// built over is spent and the basket itself may have changed since. A surface reuses its
  /// confirmation across per-render baskets (`BillingScreen`), so without this
  /// `IsEnabled` would stay true and admit a payment the cart no longer matches.
  /// </summary>
  public bool HasCompleted { get; private set; }

  /// <summary>Confirm the sale through the operation spine, or find out why it is not done.</summary>
  /// <remarks>
  /// A REFUSAL — for any reason — leaves <paramref name="cart"/> and <paramref name="undo"/>
  /// exactly as they were, so the tender is still committed (ADR-0028: the payment form is
  /// untouched on any failure).
  ///
  /// THE sale press's full admission chain, in order (PC-1 rows 14/15):
  /// <list type="number">
  /// <item><description>the package cliff — LIC-ENT-004 via <see cref="SaleCompletion"/>;</description></item>
  /// <item><description>the block check — BizOps refuses origination at a Blocked node;</description></item>
  /// <item><description>the permission — <c>Permissions.SalesCreate</c>;</description></item>
  /// <item><description>the operational gate — IF-19 enforced, the only non-advisory
  /// one of the five (<see cref="OperationalGate.Check"/>).</description></item>
  /// </list>
  /// </remarks>
  public async Task<SaleConfirmationOutcome> ActivateAsync(
    SaleDraft draft,
    ISalesCart cart,
    UserActor actor,
    UndoHistory? undo = null,
    CancellationToken cancellationToken = default)
  {
    // The undo history stays optional; a null draft or cart fails fast here, before the latch is
    // taken, so a bad call never leaves the button dimmed.
    ArgumentNullException.ThrowIfNull(draft);
    ArgumentNullException.ThrowIfNull(cart);

    // Re-checked at the HANDLER, not only at binding time: the commit button is a surface every
    // presenter shares, so a press that binding failed to disable is still refused here.
    if (!IsEnabled)
      return new SaleConfirmationOutcome(Accepted: false, null);

    // Held TRUE across the whole await: that is the entire point of it, since the two presses
    // the latch exists to separate are separated by the thread-pool hop this call makes.
    _inFlight = true;
    try
    {
      // The request carries the caller's cart and undo, so clearing them happens inside the
      // operation and only on a written sale.
      GuardedOutcome<SaleCompletionResult> outcome = await _completion.InvokeAsync(
        actor, new SaleCompletionRequest(draft, cart, undo), cancellationToken).ConfigureAwait(false);

      // Only an executed verdict carries a result worth reading; any gate refusal is reported
      // as a refusal, never as a sale.
      if (outcome.Verdict != GuardVerdict.Executed)
        return new SaleConfirmationOutcome(Accepted: false, null);

      // Executed guarantees a result, so the null-forgiving read cannot yield null on this path.
      SaleCompletionResult completion = outcome.Result!;

      // Sticky past one completion only — see <see cref="HasCompleted"/>. A refusal leaves the
      // confirmation reusable.
      HasCompleted = completion.IsCompleted;

      // Accepted true covers both a written sale and a refusal reached after admission, such as a
      // trade-in or VNPT refusal; callers check Completion.IsCompleted to tell them apart.
      return new SaleConfirmationOutcome(Accepted: true, completion);
    }
    finally
    {
      // Released in finally so a thrown exception or a cancellation does not leave the button
      // dimmed forever; HasCompleted alone keeps it off after a real sale.
      _inFlight = false;
    }
  }
}
