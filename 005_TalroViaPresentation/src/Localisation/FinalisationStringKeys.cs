namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Words the workspace shows once a sale has been handed over. The refusal keys take the key and the
/// detail the application could not put together — a constraint name the cashier has never seen, a
/// SQLite error word, the name of whatever period lies ahead — and the workspace never echoes any of
/// them. What the cashier reads is a sentence, not a back-office phrase.
/// </summary>
public static class FinalisationStringKeys
{
    /// <summary>
    /// Completed is shown for a new sale, and Replayed for a sale handed over again that was
    /// already recorded.
    /// </summary>
    public static readonly ResourceKey Completed = ResourceKey.For("sales.finalise.completed");
    public static readonly ResourceKey Replayed = ResourceKey.For("sales.finalise.replayed");
    /// <summary>
    /// Each Refused key stands for one reason a sale is not finished. The cashier reads only the
    /// sentence, never the detail that comes with it.
    /// </summary>
    public static readonly ResourceKey RefusedNoLines = ResourceKey.For("sales.finalise.refused.no_lines");
    public static readonly ResourceKey RefusedLineQuantity = ResourceKey.For("sales.finalise.refused.line_quantity");

    /// <summary>
    /// A line's own price, before the bill-level promotion is taken off. Its own sentence, not line-amounts's:
    /// that one is about arithmetic the bill already got wrong, and a price that went negative must be asked why.
    /// </summary>
    public static readonly ResourceKey RefusedLinePrice = ResourceKey.For("sales.finalise.refused.line_price");
    public static readonly ResourceKey RefusedLineTax = ResourceKey.For("sales.finalise.refused.line_tax");
    public static readonly ResourceKey RefusedTotalsUnbalanced = ResourceKey.For("sales.finalise.refused.totals_unbalanced");
    public static readonly ResourceKey RefusedTotalsMoved = ResourceKey.For("sales.finalise.refused.totals_moved");

    /// <summary>
    /// This is payment that falls short of the bill's total.
    /// </summary>
    public static readonly ResourceKey RefusedPaymentShort = ResourceKey.For("sales.finalise.refused.payment_short");

    /// <summary>
    /// These refusals concern the till's own set-up: a register session, the currency, a numbering
    /// series, or the signing key.
    /// </summary>
    public static readonly ResourceKey RefusedRegisterSessionRequired = ResourceKey.For("sales.finalise.refused.register_session");
    public static readonly ResourceKey RefusedCurrencyMismatch = ResourceKey.For("sales.finalise.refused.currency_mismatch");
    public static readonly ResourceKey RefusedNoNumberingSeries = ResourceKey.For("sales.finalise.refused.no_series");
    public static readonly ResourceKey RefusedKeyNotOpen = ResourceKey.For("sales.finalise.refused.key_not_open");
    public static readonly ResourceKey RefusedKeyMissing = ResourceKey.For("sales.finalise.refused.key_missing");
    public static readonly ResourceKey RefusedLineProductUnknown = ResourceKey.For("sales.finalise.refused.product_unknown");
    public static readonly ResourceKey RefusedDurableWriteFailed = ResourceKey.For("sales.finalise.refused.write_failed");
    /// <summary>
    /// This is shown for a replayed sale whose document cannot be shown again.
    /// </summary>
    public static readonly ResourceKey ReplayedDocumentUnavailable = ResourceKey.For("sales.finalise.replayed.document_unavailable");

    /// <summary>
    /// The line the till's own catalogue still knows, but which is no longer on the shelf to be sold — an
    /// unpublished product or a family nobody offers now.
    /// </summary>
    public static readonly ResourceKey RefusedProductUnavailable = ResourceKey.For("sales.finalise.refused.product_unavailable");
    /// <summary>
    /// These refusals concern a line's price against the product's rules: a price is required, zero
    /// is not accepted, and the price must not go above the MRP or below the minimum.
    /// </summary>
    public static readonly ResourceKey RefusedDeviceNeedsPrice = ResourceKey.For("sales.finalise.refused.device_needs_price");
    public static readonly ResourceKey RefusedPriceIsZero = ResourceKey.For("sales.finalise.refused.price_is_zero");
    public static readonly ResourceKey RefusedFamilyHoldsStock = ResourceKey.For("sales.finalise.refused.family_holds_stock");
    public static readonly ResourceKey RefusedAboveMrp = ResourceKey.For("sales.finalise.refused.above_mrp");

    /// <summary>
    /// Above the size a whole unit may be: Sales.DeviceLine says the product it describes is one piece, so
    /// a bill carrying more than 1 for one is refused here rather than passed off as a line that sells by
    /// the pack.
    /// </summary>
    public static readonly ResourceKey RefusedDeviceIsOnePiece = ResourceKey.For("sales.finalise.refused.device_one_piece");
    public static readonly ResourceKey RefusedBelowMinimumPrice = ResourceKey.For("sales.finalise.refused.below_minimum_price");

    /// <summary>
    /// A held device taken with no lot. What a unit is has to be named before the cost comes off it.
    /// </summary>
    public static readonly ResourceKey RefusedLotNotNamed = ResourceKey.For("sales.finalise.refused.lot_not_named");
    /// <summary>
    /// This refuses an exchange asked for after its allowed period.
    /// </summary>
    public static readonly ResourceKey RefusedExchangeOutsideWindow = ResourceKey.For("sales.finalise.refused.exchange_outside_window");

    /// <summary>
    /// Returns, corrections and store credit are re-issues of an earlier sale; the application named a
    /// document or a balance that could not be. Each of these is a question to take back to the manager,
    /// not a number the screen can fill in.
    /// </summary>
    public static readonly ResourceKey RefusedStoreCreditShort = ResourceKey.For("sales.finalise.refused.store_credit_short");
    public static readonly ResourceKey RefusedExchangeUnavailable = ResourceKey.For("sales.finalise.refused.exchange_unavailable");
    public static readonly ResourceKey RefusedCorrectionUnavailable = ResourceKey.For("sales.finalise.refused.correction_unavailable");
    public static readonly ResourceKey RefusedCorrectionConflict = ResourceKey.For("sales.finalise.refused.correction_conflict");
    public static readonly ResourceKey RefusedSerialUnavailable = ResourceKey.For("sales.finalise.refused.serial_unavailable");
    public static readonly ResourceKey RefusedCreditLimit = ResourceKey.For("sales.finalise.refused.credit_limit");

    /// <summary>
    /// Walk-in is the anonymous customer provisioning reserves — a ledger cannot be opened against that, so the
    /// refusal says the thing the cashier would otherwise have to work out.
    /// </summary>
    public static readonly ResourceKey RefusedCreditNeedsCustomer = ResourceKey.For("sales.finalise.refused.credit_needs_customer");

    /// <summary>
    /// The answer for "X is out": held against the most recent movement, never by computing
    /// what should be there. Its own sentence; the word "negative" never crosses.
    /// </summary>
    public static readonly ResourceKey RefusedNegativeStock = ResourceKey.For("sales.finalise.refused.negative_stock");
    /// <summary>
    /// These refusals cover trade-ins: the trade-in is unavailable, not permitted, or missing
    /// approval, seller, CNIC, device or payout details.
    /// </summary>
    public static readonly ResourceKey RefusedReturnConflict = ResourceKey.For("sales.finalise.refused.return_conflict");
    public static readonly ResourceKey RefusedTradeInUnavailable = ResourceKey.For("sales.finalise.refused.trade_in_unavailable");
    public static readonly ResourceKey RefusedTradeInNotPermitted = ResourceKey.For("sales.finalise.refused.trade_in_not_permitted");

    /// <summary>
    /// What a used device costs the shop, settled by someone the cashier knows by sight: the
    /// configured "audit-trade-in" permission, by PIN, after the sale is entered. Which
    /// permission that is belongs to the authorisation matrix, not to this file — its letter
    /// is the grant, not the word "audit".
    /// </summary>
    public static readonly ResourceKey RefusedTradeInApproval = ResourceKey.For("sales.finalise.refused.trade_in_approval");
    public static readonly ResourceKey RefusedTradeInSeller = ResourceKey.For("sales.finalise.refused.trade_in_seller");

    /// <summary>
    /// A trade-in is a name and a CNIC in somebody else's hand — the kind of buyer the
    /// invoice fields are already present for.
    /// </summary>
    public static readonly ResourceKey RefusedTradeInCnic = ResourceKey.For("sales.finalise.refused.trade_in_cnic");
    public static readonly ResourceKey RefusedTradeInDevice = ResourceKey.For("sales.finalise.refused.trade_in_device");
    public static readonly ResourceKey RefusedTradeInPayout = ResourceKey.For("sales.finalise.refused.trade_in_payout");
    /// <summary>
    /// This refuses a changed price where the price may not be changed.
    /// </summary>
    public static readonly ResourceKey RefusedPriceChangeNotAllowed = ResourceKey.For("sales.finalise.refused.price_change_not_allowed");
    /// <summary>
    /// This refuses a device line whose variant has moved since it was added.
    /// </summary>
    public static readonly ResourceKey RefusedDeviceVariantMoved = ResourceKey.For("sales.finalise.refused.device_variant_moved");

    /// <summary>
    /// Shown only when the append succeeded — a missing copy is deliberate, refusing
    /// would be worse than printing. The two cases the cashier can act on get their own words.
    /// </summary>
    public static readonly ResourceKey PrintFailed = ResourceKey.For("sales.finalise.print_failed");
    /// <summary>
    /// Degraded and Skipped are the two print outcomes the cashier can act on. Failed is the
    /// general case.
    /// </summary>
    public static readonly ResourceKey PrintDegraded = ResourceKey.For("sales.finalise.print_degraded");
    public static readonly ResourceKey PrintSkipped = ResourceKey.For("sales.finalise.print_skipped");
}
