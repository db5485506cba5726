using System.Runtime.CompilerServices;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Core.Documents;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// The in-memory holder of the cart being rung up at a register: which lines it has in it, their order, and
/// which line the cashier last worked with.
///
/// <para>
/// <b>Where the law lives is owned by <see cref="CartCalculator"/>, and this class must keep it that way.</b>
/// This class decides none of it: the totals are <see cref="CartCalculator"/>'s.
/// What this class decides is WHEN a change is committed — [Add] and [SetQuantity] run a change through
/// [CartCalculator.Recalculate] on a candidate and INSTALL the result only if it holds. That is not a second
/// copy of the calculator's rules; it is the reason the rules each have one place — this cart cannot be put
/// into a state the calculator refused, because nothing refused is ever installed.
/// </para>
///
/// <para>
/// <b>The selected line.</b> The cart holds the SELECTION, not just the contents: <see cref="SelectedLineIndex"/>
/// is the cart's, because keyboard entry, quantity and discount adjustment act ON THE SELECTED LINE, and a
/// selection held anywhere else drifts from the lines the instant a line is removed or the cart is replaced.
/// </para>
///
/// <para>
/// <b>A rejected change does not move the selection either.</b> An add that would merge into the right line
/// but then fails this cart's size limits is rejected WHOLE — including the index bump.
/// </para>
/// </summary>
public sealed class SalesCart : ISalesCart, ICartLineEntry, ICartCustomerEntry
{
    private readonly Currency currency;
    private readonly RoundingMode roundingMode;
    private readonly RoundOffPolicy roundOffPolicy;
    private readonly ICartStockAdvisor stock;
    private readonly Func<NegativeStockPolicy> negativeStockPolicy;
    private DocumentTotals totals;
    private CartCalculation calculation;
    private ICartGroupPrices? groupPrices;
    private ICartPackCatalogue? packCatalogue;
    private long totalQuantityScaledUnits;
    private long revision;

    /// <summary>The discount sources a line can carry on its own; the bill discount is not one of them.</summary>
    private const DiscountSources Triggers =
        DiscountSources.PromotionOffer | DiscountSources.LineDiscount | DiscountSources.GroupDiscount;

    private readonly List<CartLineInput> inputs = [];

    /// <summary>
    /// Cart lines for display, in the same order as <see cref="Lines"/>. Replaced wholesale on every
    /// committed change — see <see cref="Replace"/> — and never patched one line at a time.
    /// </summary>
    private ISalesCartLine[] lines = [];

    /// <summary>The invoice-level discount slot.</summary>
    private ManualDiscount invoiceDiscount = ManualDiscount.None;

    /// <summary>
    /// The customer group whose price level the lines are held at, or <see cref="CustomerGroupDiscount.None"/>
    /// for a walk-in or one with no group.
    /// </summary>
    private CustomerGroupDiscount customerGroup = CustomerGroupDiscount.None;

    /// <summary>Pack levels already asked of the catalogue, including a product with none.</summary>
    private readonly Dictionary<Guid, CartPackProduct?> packs = [];

    private long nextLineId = 1;
    private int selectedLineIndex = -1;

    /// <summary>The lines the last customer change lowered to their MRP.</summary>
    public IReadOnlyList<MrpCappedLine> MrpLoweredByCustomer { get; private set; } = [];

    private List<DiscountConflict> discountConflicts = [];

    public SalesCart(Currency currency, string walkInCustomerName, ICartStockAdvisor stock,
        RoundingMode roundingMode = default, RoundOffPolicy roundOffPolicy = default,
        Func<NegativeStockPolicy>? negativeStockPolicy = null)
    {
        ArgumentNullException.ThrowIfNull(walkInCustomerName);
        ArgumentNullException.ThrowIfNull(stock);
        this.currency = currency;
        this.roundingMode = roundingMode;
        this.roundOffPolicy = roundOffPolicy;
        this.stock = stock;
        // Without a supplied policy, negative stock is allowed.
        this.negativeStockPolicy = negativeStockPolicy ?? (() => NegativeStockPolicy.Allowed);
        CustomerDisplayName = walkInCustomerName;
        // An empty recalculation gives the new cart real zero totals before any line is added.
        calculation = CartCalculator.Recalculate([], currency, roundingMode, roundOffPolicy, default, default);
        totals = calculation.Totals;
    }

    public IReadOnlyList<ISalesCartLine> Lines => lines;

    public int SelectedLineIndex
    {
        get => selectedLineIndex;
        // Any index outside the current lines becomes -1, so callers can set a stale index without
        // checking bounds.
        set => selectedLineIndex = value < 0 || value >= lines.Length ? -1 : value;
    }

    public bool IsEmpty => inputs.Count == 0;
    public RoundingMode RoundingMode => roundingMode;
    public NegativeStockPolicy NegativeStockPolicy => negativeStockPolicy();
    public long TotalQuantityScaledUnits => totalQuantityScaledUnits;
    public SaleMode Mode => SaleMode.Sale;
    public string CustomerDisplayName { get; private set; }

    /// <summary>
    /// The db customer this sale is to; <see cref="Guid.Empty"/> for a walk-in. Carried beside
    /// <see cref="CustomerDisplayName"/>.
    /// </summary>
    public Guid CustomerUid { get; private set; }
    public Guid SalespersonUid { get; private set; }

    /// <summary>
    /// The chosen serving arrangement, or <c>null</c> when none has been chosen.
    /// </summary>
    public FoodServiceOrderType? OrderType { get; private set; }
    public DocumentTotals Totals => totals;
    public bool IsFinalised { get; private set; }
    public RoundOffPolicy RoundOffRule => roundOffPolicy;
    public long Revision => revision;
    public event EventHandler? Changed;

    /// <summary>
    /// The view's outside door into the register's undo list. Installed by the register, not held here: the
    /// cart does not know what an undo action IS. Null until installed, so a change made without it records
    /// nothing.
    /// </summary>
    public Action<ICartUndoEntry>? UndoRecorder { get; set; }

    public CartOperationResult Add(CartAddRequest request, bool merge = true)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (IsFinalised)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedFinalised, 0, 0, null, null);
        }

        if (request.UnitPrice is not { } unitPrice)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedNoPrice, 0, 0, null, null);
        }

        // Zero is refused along with negatives. An add of nothing would otherwise create or merge
        // a line with no effect.
        if (request.Quantity.IsNegative || request.Quantity.IsZero)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedNegativeQuantity, 0, 0, null, null);
        }

        if (!FitsBase(request.Quantity))
        {
            return new CartOperationResult(CartOperationOutcome.RefusedQuantityRange, 0, 0, null, null);
        }

        // Availability is read once, before the merge. Lines that do not affect stock get no
        // figure, so they are never judged short or refused for stock.
        var available = request.AffectsStock ? stock.Available(request.ProductUid, request.Quantity.Unit) : null;

        // A device is one physical piece: one device can occupy one cart line or none.
        if (request.SerialUid is { } device
            && inputs.Any(line => line.SerialUid is { } held && held == device))
        {
            return new CartOperationResult(CartOperationOutcome.RefusedSerialInCart, 0, 0, null, null);
        }
        // A device line must hold exactly one piece; CartLineInput.IsOneDevicePiece decides what
        // counts as one.
        if (request.SerialUid is not null && !CartLineInput.IsOneDevicePiece(request.Quantity))
        {
            return new CartOperationResult(CartOperationOutcome.RefusedDeviceIsOne, 0, 0, null, null);
        }

        var candidateInput = new CartLineInput
        {
            Id = nextLineId,
            ProductUid = request.ProductUid,
            ProductName = request.ProductName,
            Sku = request.Sku,
            Quantity = request.Quantity,
            UnitPrice = unitPrice,
            PriceIsTaxInclusive = request.PriceIsTaxInclusive,
            TaxComponentRates = request.TaxComponentRates,
            BatchUid = request.BatchUid,
            BatchNo = request.BatchNo,
            SerialUid = request.SerialUid,
            SerialNo = request.SerialNo,
            Imei2 = request.Imei2,
            WarrantyMonths = request.WarrantyMonths,
            ImageHash = request.ImageHash,
            TileColour = request.TileColour,
            HasNote = request.HasNote,
            HasStockWarning = false,
            PriceSource = request.PriceSource,
            Fired = request.Fired,
            FiredAtUtc = request.Fired ? request.FiredAtUtc : null,
            DiscountProhibited = request.DiscountProhibited,
            Promotion = request.Promotion,
            MinimumUnitPrice = request.MinimumUnitPrice,
            Device = request.Device,
            Mrp = request.Mrp,
        };

        // Fold the held customer group in HERE, before the merge: the minimum and the price a line carries
        // can depend on the customer's group price rather than the request's retail price.
        candidateInput = ForHeldGroup(candidateInput);

        // A minimum above the price must LIFT it.
        candidateInput = LiftToMinimum(candidateInput, out var minimumNotice);

        // A crossed MRP ceiling LOWERS the price and says so.
        MrpNotice? mrpNotice = null;
        // A manually overridden price is never lowered to the MRP here.
        if (candidateInput.Mrp is { } mrp && candidateInput.PriceSource != PriceSource.OverrideManual)
        {
            try
            {
                if (MrpCeiling.Exceeds(candidateInput, currency, roundingMode))
                {
                    mrpNotice = new MrpNotice(mrp, candidateInput.UnitPrice);
                    candidateInput = MrpCeiling.PricedAtMrp(candidateInput);
                }
            }
            catch (CartCalculationException) { /* Caught at the single Replace gate a few lines below. */ }
        }

        // Merge with an existing line only when asked and only when the immutable slice agrees.
        var mergeIndex = merge ? FindMergeTarget(candidateInput) : -1;

        if (request.AffectsStock && LotShort(request.BatchUid, request.Quantity, -1) is { } lotShort)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedBatchShort, 0, 0, lotShort.Held, lotShort.Wanted);
        }

        NegativeStockDecision decision;
        try
        {
            // The stock question covers the product's whole quantity in the cart plus this
            // request, so an overflow there is a range refusal.
            decision = DecideNegativeStock(request, available);
        }
        catch (OverflowException)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedQuantityRange, 0, 0, null, null);
        }
        // An approver on the request lets a shortage through. The decision is still made, so the
        // stock warning is set below.
        if (!decision.MayAdd && request.NegativeStockApprovedBy is null)
        {
            // A refusal carries the figures, so negative stock answers "required vs available"
            // and offers the pack breakdown beside its keys.
            var (have, breakdown) = RefusalFacts(request.ProductUid, decision);
            return new CartOperationResult(
                decision.Verdict == NegativeStockVerdict.RequireApproval
                    ? CartOperationOutcome.RefusedNeedsApproval
                    : CartOperationOutcome.RefusedNegativeStock,
                0, 0, decision.Available, have, breakdown);
        }

        var candidate = new List<CartLineInput>(inputs);
        long affected;
        Quantity? mergedFrom = null;
        if (mergeIndex >= 0)
        {
            // Overflow-checked at every add boundary: an unchecked Int64 merge wraps negative and
            // silently inverts a cashier's order into a refund.
            var target = candidate[mergeIndex];
            Quantity merged;
            try
            {
                // Quantity's addition throws on overflow, and that becomes a range refusal before
                // anything is installed.
                merged = target.Quantity + candidateInput.Quantity;
            }
            catch (OverflowException)
            {
                return new CartOperationResult(CartOperationOutcome.RefusedQuantityRange, target.Id, 0, null, null);
            }
            // The warning compares the merged line with the product's availability, not the sum
            // across all its lines.
            candidate[mergeIndex] = target with { Quantity = merged, HasStockWarning = IsShort(merged, available) };
            affected = target.Id;
            mergedFrom = target.Quantity;
        }
        else
        {
            candidate.Add(candidateInput with { HasStockWarning = IsShort(candidateInput.Quantity, available) });
            affected = candidateInput.Id;
        }

        // The selection is resolved by LINE ID, not by index: committing the candidate is what
        // re-orders the cart, and only the new calculation knows where this line ended up.
        if (!TryCommit(candidate, out var failure, () => IndexOf(affected)))
        {
            // A commit failure here still leaves the line id counter untouched.
            return failure;
        }
        // The id is used up only when a new line was committed. A merge keeps the target's id, and
        // a refused add leaves the counter where it was, so the next add reuses it.
        if (mergeIndex < 0)
        {
            nextLineId++;
        }
        // Recorded only once the line is IN the cart, keyed by the line's ID rather than its index.
        RecordAddForUndo(affected, mergedFrom);
        return new CartOperationResult(CartOperationOutcome.Applied, affected, 0, available, null,
            Mrp: mrpNotice, PriceHeld: minimumNotice);
    }

    /// <summary>
    /// A price below the line's minimum is raised to the minimum when the line crosses its floor. A manual
    /// price and a corrected line are left as they are.
    /// </summary>
    private CartLineInput LiftToMinimum(CartLineInput line, out MinimumPriceNotice? notice)
    {
        notice = null;
        // A line without a minimum, a manual price, or a line marked as coming from a correction
        // is never lifted.
        if (line.MinimumUnitPrice is not { } minimum || line.PriceSource == PriceSource.OverrideManual
            || line.FromCorrection)
        {
            return line;
        }
        try
        {
            if (!PriceFloor.For(line, roundingMode).Crosses(PriceFloor.OwnFigure(line, roundingMode)))
            {
                return line;
            }
        }
        catch (OverflowException)
        {
            return line;
        }
        notice = new MinimumPriceNotice(minimum, line.UnitPrice);
        // The notice keeps the price that was below the minimum, beside the minimum it was raised
        // to.
        return line with { UnitPrice = minimum };
    }

    /// <summary>
    /// The one add recording rule: the line is in the cart by the time this runs. A merge is undone by
    /// taking the amount back off; a new line by removing the whole line. Id-keyed so a later add or removal
    /// moving the cart around cannot aim the record at the wrong line.
    /// </summary>
    private void RecordAddForUndo(long lineId, Quantity? mergedFrom)
    {
        var record = UndoRecorder;
        // Nothing is recorded when no recorder is installed or the line cannot be found by its id.
        if (record is null || Find(lineId) is not { } line) { return; }
        // A merge records the quantity change from the pre-merge amount to the merged amount. A
        // new line records the whole line.
        record(mergedFrom is { } before
            ? new ChangeQuantityUndoEntry(this, lineId, before.ToDecimal(), line.Quantity.ToDecimal())
            : new AddLineUndoEntry(this, line));
    }

    public CartEntryResult AddLine(CartEntryRequest request)
    {
        // The count before the add tells a new line from a merge, since both return Applied.
        var countBefore = inputs.Count;
        var result = Add(new CartAddRequest
        {
            ProductUid = request.ProductUid ?? Guid.Empty,
            ProductName = request.Description,
            Sku = request.Sku,
            Quantity = request.Quantity,
            UnitPrice = request.UnitPrice,
            PriceIsTaxInclusive = request.PriceIsTaxInclusive,
            TaxComponentRates = request.TaxComponentRates,
            AffectsStock = request.AffectsStock,
            BatchUid = request.BatchUid,
            BatchNo = request.BatchNo,
            SerialUid = request.SerialUid,
            SerialNo = request.SerialNo,
            Imei2 = request.Imei2,
            WarrantyMonths = request.WarrantyMonths,
            ImageHash = request.ImageHash,
            TileColour = request.TileColour,
            Promotion = request.Promotion,
            MinimumUnitPrice = request.MinimumUnitPrice,
            DiscountProhibited = request.DiscountProhibited,
            Mrp = request.Mrp,
            Device = request.Device,
            PriceSource = request.PriceSource == PriceSource.NoPriceSource ? PriceSource.OverrideItem : request.PriceSource,
            HasNote = request.HasNote,
            Fired = request.Fired,
            FiredAtUtc = request.Fired ? request.FiredAtUtc : null,
            NegativeStockApprovedBy = request.NegativeStockApprovedBy,
        }, request.MergeWithMatchingLine);
        // The reported position is the line's index after the commit, found by id; it is -1 when
        // nothing was committed.
        return new CartEntryResult(VerdictFor(result.Outcome, grew: inputs.Count > countBefore), IndexOf(result.LineId),
            result.AvailableQuantity, result.RequiredQuantity, result.AvailableBreakdown)
        {
            Capped = result.Mrp,
            PriceHeld = result.PriceHeld,
        };
    }

    /// <summary>
    /// Sets a line's quantity to an absolute value. A negative value refuses and leaves the line as it was;
    /// zero removes the line.
    ///
    /// <para>
    /// <b>An edit never takes a cashier's discount off behind her back.</b> The bill discount is dropped as an
    /// EFFECT of the edit only when the caller asks for it with <paramref name="mayDropBillDiscount"/>; a
    /// caller that does not ask is told nothing and gets the refusal it always got.
    /// </para>
    /// </summary>
    public CartOperationResult SetQuantity(long lineId, decimal quantity,
        Guid? negativeStockApprovedBy = null,
        bool mayDropBillDiscount = false)
    {
        if (IsFinalised)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedFinalised, lineId, 0, null, null);
        }

        var index = IndexOf(lineId);
        if (index < 0)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedNoSuchLine, lineId, 0, null, null);
        }

        var before = inputs[index];
        var unit = before.Quantity.Unit;

        // Negative input is refused before anything else about the line is checked.
        if (quantity < 0)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedNegativeQuantity, lineId, unit.DecimalPlaces, null, null);
        }

        // Zero is a removal, with the same option to drop the bill discount.
        if (quantity == 0)
        {
            return RemoveLine(lineId, mayDropBillDiscount);
        }

        // The cashier's own entry is not a coded boundary input, so a value the unit cannot hold refuses rather
        // than throwing.
        Quantity requested;
        try
        {
            // FromDecimal refuses a value with more decimal places than the unit allows. Example:
            // 1.5 in a unit with no decimal places is a precision refusal.
            requested = Quantity.FromDecimal(quantity, unit);
        }
        catch (ArgumentOutOfRangeException)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedQuantityPrecision, lineId, unit.DecimalPlaces, null, null);
        }
        if (!FitsBase(requested))
        {
            return new CartOperationResult(CartOperationOutcome.RefusedQuantityRange, lineId, unit.DecimalPlaces, null, null);
        }

        // One device can occupy exactly one line, so this line may be one only with exactly one on it.
        if (before.SerialUid is not null && !CartLineInput.IsOneDevicePiece(requested))
        {
            return new CartOperationResult(CartOperationOutcome.RefusedDeviceIsOne, lineId, unit.DecimalPlaces, null, null);
        }

        if (LotShort(before.BatchUid, requested, index) is { } lotShort)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedBatchShort, lineId, unit.DecimalPlaces, lotShort.Held, lotShort.Wanted);
        }

        // A line with no catalogue product has no stock figure, so it is never judged short.
        var available = before.ProductUid == Guid.Empty ? null : stock.Available(before.ProductUid, unit);
        // Two lines of one product mean ONE question — the raise is judged on the product's own
        // quantity across every line of it.
        NegativeStockDecision decision;
        try
        {
            decision = DecideNegativeStockForEdit(index, before, requested, available);
        }
        catch (OverflowException)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedQuantityRange, lineId, unit.DecimalPlaces, null, null);
        }
        if (!decision.MayAdd && negativeStockApprovedBy is null)
        {
            // Breakdown payload on the refusal (see the twin in Add).
            var (have, breakdown) = RefusalFacts(before.ProductUid, decision);
            return new CartOperationResult(
                decision.Verdict == NegativeStockVerdict.RequireApproval
                    ? CartOperationOutcome.RefusedNeedsApproval
                    : CartOperationOutcome.RefusedNegativeStock,
                lineId, unit.DecimalPlaces, decision.Available, have, breakdown);
        }

        // The stock flag is recomputed for the new quantity, never carried from the pre-edit figure.
        var edited = before with { Quantity = requested, HasStockWarning = IsShort(requested, available) };
        // The approval is carried only after the new quantity is set, so its figure is scaled from
        // the old quantity to the new one.
        edited = WithQuantityApproval(before, edited);
        var candidate = new List<CartLineInput>(inputs) { [index] = edited };
        // Holds from before the edit are kept so the result reports only holds the edit created.
        var floorHoldsBefore = FloorHolds;
        if (!TryCommitMayDroppingBillDiscount(candidate, out var failure, () => index,
                mayDropBillDiscount, before, BillDiscountDropCause.QuantityLowered, out var dropped))
        {
            return failure;
        }
        return new CartOperationResult(CartOperationOutcome.Applied, lineId, unit.DecimalPlaces, available, null,
            BillDiscountDropped: dropped, FloorHolds: NewFloorHolds(floorHoldsBefore));
    }

    /// <summary>
    /// Carries a below-minimum approval across a quantity edit. The approved figure is scaled to the new
    /// quantity and kept only while the edited line still crosses its floor; a fixed-amount discount ends the
    /// approval, and so does any figure that cannot be computed.
    /// </summary>
    private CartLineInput WithQuantityApproval(CartLineInput before, CartLineInput after)
    {
        if (before.Quantity == after.Quantity)
        {
            return after;
        }
        // Any quantity change ends a correction's exemption from the floor.
        after = after with { FromCorrection = false };
        if (before.BelowMinimumApprovedLineFigure is not { } approved
            || before.BelowMinimumApproverUid is not { } consentUid)
        {
            return after;
        }
        var consentWith = after with { BelowMinimumApproverUid = null, BelowMinimumApprovedLineFigure = null };
        var discount = after.Discount;
        // A fixed-amount discount does not scale with quantity, so it ends the approval rather
        // than scaling it.
        if (!discount.IsNone && !discount.IsPercentage)
        {
            return consentWith;
        }
        try
        {
            // The approved figure scales with quantity. Example: 90 approved for 2 pieces becomes
            // 135 for 3. The line keeps the lower of that and its actual figure.
            var ratio = after.Quantity.ToDecimal() / before.Quantity.ToDecimal();
            var licensed = approved.Multiply(ratio, roundingMode).RoundLineTotal(roundingMode).Value;
            var post = PriceFloor.OwnFigure(after, roundingMode);
            // A line that no longer crosses its floor after the edit needs no approval and carries
            // none.
            if (!PriceFloor.For(consentWith, roundingMode).Crosses(post))
            {
                return consentWith;
            }
            return after with
            {
                BelowMinimumApproverUid = consentUid,
                BelowMinimumApprovedLineFigure = licensed < post ? licensed : post,
            };
        }
        catch (OverflowException) { return consentWith; }
        catch (DivideByZeroException) { return consentWith; }
    }

    /// <summary>
    /// "+1" style entry against a specific line, applying the same rules as <see cref="SetQuantity"/>.
    /// A negative here is a keypad edit ("+-2"), which <see cref="Add"/> would refuse outright.
    /// </summary>
    public CartOperationResult AdjustQuantity(long lineId, decimal delta,
        Guid? negativeStockApprovedBy = null,
        bool mayDropBillDiscount = false)
    {
        // A finalised cart is reported only when the line is missing. Otherwise SetQuantity
        // refuses it.
        var index = IndexOf(lineId);
        if (index < 0)
        {
            return new CartOperationResult(
                IsFinalised ? CartOperationOutcome.RefusedFinalised : CartOperationOutcome.RefusedNoSuchLine,
                lineId, 0, null, null);
        }

        // The step is computed in the line's own unit.
        return SetQuantity(lineId, inputs[index].Quantity.ToDecimal() + delta, negativeStockApprovedBy,
            mayDropBillDiscount);
    }

    /// <summary>
    /// Sets a line's price by hand. A price above the line's MRP is refused, and a price below its floor is
    /// refused unless approved.
    /// </summary>
    public CartOperationResult SetLinePrice(long lineId, Money price, Guid? belowMinimumApprovedBy = null)
    {
        if (IsFinalised)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedFinalised, lineId, 0, null, null);
        }

        var index = IndexOf(lineId);
        if (index < 0)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedNoSuchLine, lineId, 0, null, null);
        }

        if (price.IsNegative)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedPriceNegative, lineId, 0, null, null);
        }

        var before = inputs[index];
        // A hand-set price is always marked manual, which exempts it from later MRP lowering and
        // minimum lifting.
        var priced = before with { UnitPrice = price, PriceSource = PriceSource.OverrideManual };

        // The MRP check uses the line's own MRP. A price over it is refused, never lowered.
        if (before.Mrp is { } mrp)
        {
            try
            {
                if (MrpCeiling.Exceeds(priced, currency, roundingMode))
                {
                    return new CartOperationResult(CartOperationOutcome.RefusedAboveMrp, lineId, 0, null, null,
                        Mrp: new MrpNotice(mrp, price));
                }
            }
            catch (CartCalculationException) { /* Caught at the single Replace gate a few lines below. */ }
        }
        // The floor is judged after the MRP check, so a price refused for MRP never asks for an
        // approval.
        priced = JudgeAgainstMinimum(before, priced, belowMinimumApprovedBy, out var hold);
        if (hold is { } refusal) { return refusal; }

        var candidate = new List<CartLineInput>(inputs) { [index] = priced };
        var floorHoldsBefore = FloorHolds;
        if (!TryCommit(candidate, out var failure, () => index))
        {
            return failure;
        }
        return new CartOperationResult(CartOperationOutcome.Applied, lineId, 0, null, null,
            FloorHolds: NewFloorHolds(floorHoldsBefore));
    }

    /// <summary>
    /// One floor judgment consulted before a committing price or discount change: returns the line to commit,
    /// with any approval it carries, or sets <paramref name="refusal"/> when the change crosses the floor and
    /// nobody approved it. An unchanged price and discount keeps the approval the line already had.
    /// </summary>
    private CartLineInput JudgeAgainstMinimum(CartLineInput before, CartLineInput after, Guid? approvedBy,
        out CartOperationResult? refusal)
    {
        refusal = null;
        // Any approval is stripped first and put back only when this judgment says it still holds.
        after = after with { BelowMinimumApproverUid = null, BelowMinimumApprovedLineFigure = null };
        // An edit that changes nothing and brings no approver keeps the line's approval and
        // correction mark as they were.
        if (approvedBy is null && before.UnitPrice == after.UnitPrice && before.Discount == after.Discount
            && before.PriceSource == after.PriceSource)
        {
            return after with
            {
                BelowMinimumApproverUid = before.BelowMinimumApproverUid,
                BelowMinimumApprovedLineFigure = before.BelowMinimumApprovedLineFigure,
                FromCorrection = before.FromCorrection,
            };
        }
        // A real change ends a correction's exemption.
        after = after with { FromCorrection = false };
        PriceFloor floor;
        Money figure;
        try
        {
            floor = PriceFloor.For(after, roundingMode);
            figure = PriceFloor.OwnFigure(after, roundingMode);
        }
        catch (OverflowException)
        {
            // A floor that cannot be computed lets the change through unjudged.
            return after;
        }
        if (!floor.Crosses(figure))
        {
            return after;
        }
        if (approvedBy is { } approver)
        {
            return after with { BelowMinimumApproverUid = approver, BelowMinimumApprovedLineFigure = figure };
        }
        // An earlier approval still covers a figure at or above the one it approved.
        if (before.BelowMinimumApproverUid is { } earlierApprover
            && before.BelowMinimumApprovedLineFigure is { } approvedFigure
            && figure >= approvedFigure)
        {
            return after with { BelowMinimumApproverUid = earlierApprover, BelowMinimumApprovedLineFigure = approvedFigure };
        }
        refusal = new CartOperationResult(CartOperationOutcome.RefusedBelowMinimumPrice, after.Id, 0, null, null,
            BelowMinimum: new BelowMinimumNotice(floor.UnitMinimum.Value, floor.Line.Value, figure,
                floor.Shortfall(figure).Value));
        // On refusal the judged line is returned but not committed.
        return after;
    }

    /// <summary>
    /// Sets a line's discount. A discount that would take the line below nothing refuses, and one that
    /// crosses the line's floor needs an approval unless <paramref name="holdAtMinimum"/> holds it there.
    /// </summary>
    /// <param name="lineId">The lineId.</param>
    /// <param name="discount">The discount.</param>
    /// <param name="belowMinimumApprovedBy">The below minimum approved by.</param>
    /// <param name="holdAtMinimum">The hold at minimum.</param>
    public CartOperationResult SetLineDiscount(long lineId, ManualDiscount discount,
        Guid? belowMinimumApprovedBy = null, bool holdAtMinimum = false)
    {
        if (IsFinalised)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedFinalised, lineId, 0, null, null);
        }

        var index = IndexOf(lineId);
        if (index < 0)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedNoSuchLine, lineId, 0, null, null);
        }

        var before = inputs[index];
        if (before.DiscountProhibited && !discount.IsNone)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedDiscountProhibited, lineId, 0, null, null);
        }

        // A discount is checked against the line's gross, unit price times quantity. A discount
        // larger than that is refused before the floor is looked at.
        var gross = before.UnitPrice.Multiply(before.Quantity.ToDecimal(), roundingMode);
        if (discount.RemainderOf(gross, roundingMode).IsNegative)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedDiscountExceedsLine, lineId, 0, null, null);
        }

        var edited = before with { Discount = discount };
        // Holding at the minimum skips the approval check: the calculator keeps the line at its
        // floor instead.
        if (holdAtMinimum)
        {
            // A held discount is not an approved one: a changed discount drops any approval the line carried.
            edited = before.Discount != discount
                ? edited with { BelowMinimumApproverUid = null, BelowMinimumApprovedLineFigure = null, FromCorrection = false }
                : before;
        }
        else
        {
            edited = JudgeAgainstMinimum(before, edited, belowMinimumApprovedBy, out var hold);
            if (hold is { } refusal)
            {
                return refusal;
            }
        }
        var candidate = new List<CartLineInput>(inputs) { [index] = edited };
        var floorHoldsBefore = FloorHolds;
        if (!TryCommit(candidate, out var failure, () => index))
        {
            return failure;
        }
        return new CartOperationResult(CartOperationOutcome.Applied, lineId, 0, null, null,
            FloorHolds: NewFloorHolds(floorHoldsBefore));
    }

    /// <summary>
    /// Records a supervisor's approval of a line below its floor. The approval covers the line's current
    /// figure only when that figure is not below the one approved; a line that no longer crosses its floor
    /// simply loses any approval it had.
    /// </summary>
    public CartOperationResult ApplyBelowMinimumApproval(long lineId, Guid approverUid, Money approvedFigure)
    {
        if (IsFinalised)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedFinalised, lineId, 0, null, null);
        }

        var index = IndexOf(lineId);
        if (index < 0)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedNoSuchLine, lineId, 0, null, null);
        }

        // The floor is judged on the line as it stands, without any earlier approval.
        var unapproved = inputs[index] with { BelowMinimumApproverUid = null, BelowMinimumApprovedLineFigure = null };
        PriceFloor floor;
        Money figure;
        try
        {
            floor = PriceFloor.For(unapproved, roundingMode);
            figure = PriceFloor.OwnFigure(unapproved, roundingMode);
        }
        catch (OverflowException)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedQuantityRange, lineId, 0, null, null);
        }

        CartLineInput approved;
        // A line that no longer crosses its floor is committed without an approval.
        if (!floor.Crosses(figure))
        {
            approved = unapproved;
        }
        else
        {
            // The supervisor approved a figure. A line now below that figure is refused rather
            // than approved.
            if (figure < approvedFigure)
            {
                return new CartOperationResult(CartOperationOutcome.RefusedBelowMinimumPrice, lineId, 0, null, null,
                    BelowMinimum: new BelowMinimumNotice(floor.UnitMinimum.Value, floor.Line.Value, figure,
                        floor.Shortfall(figure).Value));
            }
            // The approval stores the line's actual figure, not the figure passed in.
            approved = unapproved with { BelowMinimumApproverUid = approverUid, BelowMinimumApprovedLineFigure = figure };
        }

        var candidate = new List<CartLineInput>(inputs) { [index] = approved };
        if (!TryCommit(candidate, out var failure, () => index))
        {
            return failure;
        }
        return new CartOperationResult(CartOperationOutcome.Applied, lineId, 0, null, null);
    }

    /// <summary>
    /// The invoice-level discount: a discount on the whole invoice, parallel to SetLineDiscount, cleared with
    /// ManualDiscount.None. A discount the recalculation refuses leaves the previous one in place.
    /// </summary>
    public CartOperationResult SetInvoiceDiscount(ManualDiscount discount)
    {
        if (IsFinalised)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedFinalised, 0, 0, null, null);
        }
        var previous = invoiceDiscount;
        // The field is set before the commit because Replace reads the bill discount directly. It
        // is put back when the commit fails.
        invoiceDiscount = discount;
        var held = FloorHolds;
        if (!TryCommit(new List<CartLineInput>(inputs), out var failure))
        {
            invoiceDiscount = previous;
            return failure;
        }
        return new CartOperationResult(CartOperationOutcome.Applied, 0, 0, null, null,
            FloorHolds: NewFloorHolds(held));
    }

    /// <summary>
    /// Every floor hold the cart's CURRENT figures show: an item- or bill-discount line whose floor the
    /// committed discount was held at. A read of the figures the register has already committed, never an
    /// evaluation.
    /// </summary>
    public IReadOnlyList<FloorHold> FloorHolds
    {
        get
        {
            List<FloorHold>? holds = null;
            // Bounded by both counts, since the committed calculation has one line per input.
            for (var i = 0; i < inputs.Count && i < calculation.Lines.Count; i++)
            {
                var line = calculation.Lines[i];
                if (line.OwnDiscountHeld is null && line.BillShareHeld is null)
                {
                    continue;
                }
                var input = inputs[i];
                Money? floor;
                try { floor = PriceFloor.For(input, roundingMode).Line; }
                catch (OverflowException) { continue; }
                if (floor is not { } lineFloor)
                {
                    continue;
                }
                holds ??= [];
                // One line can report two holds, one for its own discount and one for its share of
                // the bill discount.
                if (line.OwnDiscountHeld is { } own)
                {
                    holds.Add(new FloorHold(input.Id, input.ProductUid, input.ProductName,
                        FloorHoldKind.LineDiscount, own, lineFloor));
                }
                if (line.BillShareHeld is { } bill)
                {
                    holds.Add(new FloorHold(input.Id, input.ProductUid, input.ProductName,
                        FloorHoldKind.BillDiscount, bill, lineFloor));
                }
            }
            return holds ?? [];
        }
    }

    /// <summary>Minus <paramref name="before"/>'s holds: null when none are new.</summary>
    private List<FloorHold>? NewFloorHolds(IReadOnlyList<FloorHold> before)
    {
        // Holds are read after the commit and compared with the list taken before it.
        var after = FloorHolds;
        if (after.Count == 0)
        {
            return null;
        }
        // A hold is a value record, so "new" is membership in a snapshot of the older projection.
        List<FloorHold>? fresh = null;
        foreach (var hold in after.Where(hold => !before.Contains(hold)))
        {
            (fresh ??= []).Add(hold);
        }
        return fresh;
    }

    public ManualDiscount InvoiceDiscount => invoiceDiscount;

    /// <summary>The item discounts and the invoice discount of the committed calculation.</summary>
    public (Money ItemDiscounts, Money InvoiceDiscount) DiscountSplit() =>
        (calculation.ItemDiscounts, calculation.InvoiceDiscount);

    public CustomerGroupDiscount CustomerGroup => customerGroup;

    public Money GroupDiscount => calculation.GroupDiscount;

    public Money PromotionDiscount => calculation.PromotionDiscount;

    public Money DiscountableBill => calculation.DiscountableBasis;

    /// <summary>
    /// Removes a line. The selection stays at the removed line's position, or moves to the last line when the
    /// removed one was last. A removal that cannot be committed leaves the line, and the selection, untouched.
    /// </summary>
    public CartOperationResult RemoveLine(long lineId, bool mayDropBillDiscount = false)
    {
        if (IsFinalised)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedFinalised, lineId, 0, null, null);
        }

        var index = IndexOf(lineId);
        if (index < 0)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedNoSuchLine, lineId, 0, null, null);
        }

        var removed = inputs[index];
        var next = new List<CartLineInput>(inputs);
        next.RemoveAt(index);
        // After a removal the selection stays at the same position. When the removed line was
        // last, it falls back one, and to -1 on an empty cart.
        if (!TryCommitMayDroppingBillDiscount(next, out var failure,
                () => next.Count == 0 ? -1 : Math.Min(index, next.Count - 1), mayDropBillDiscount,
                removed, BillDiscountDropCause.LineRemoved, out var dropped))
        {
            return failure;
        }
        return new CartOperationResult(CartOperationOutcome.LineRemoved, lineId, 0, null, null,
            BillDiscountDropped: dropped);
    }

    /// <summary>
    /// Structural undo: re-inserts a previously removed line at its former index via a fresh committed
    /// change — NOT through Add, which re-merges into matching lines rather than restoring the exact line
    /// (quantity, price, discount slots, serial). Deliberately silent (no notices).
    /// </summary>
    public CartOperationResult ReinsertLine(CartLineInput line, int index)
    {
        ArgumentNullException.ThrowIfNull(line);
        if (IsFinalised)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedFinalised, line.Id, 0, null, null);
        }
        var next = new List<CartLineInput>(inputs);
        // The index is clamped into the current bounds, so a position saved while the cart was
        // longer still inserts, at the end.
        next.Insert(Math.Clamp(index, 0, next.Count), line);
        if (!TryCommit(next, out var failure, () => IndexOf(line.Id)))
        {
            return failure;
        }
        // The removed line's id is being restored verbatim: the allocator must never hand it out again.
        nextLineId = Math.Max(nextLineId, line.Id + 1);
        return new CartOperationResult(CartOperationOutcome.Applied, line.Id, 0, null, null);
    }

    /// <summary>
    /// Finds a line by id. Ids are allocated by this cart and unique for its lifetime, and they survive
    /// <see cref="Replace"/> — which is what makes an id a safer handle than an index held across an edit.
    /// </summary>
    public CartLineInput? Find(long lineId)
    {
        var index = IndexOf(lineId);
        return index < 0 ? null : inputs[index];
    }

    public int IndexOf(long lineId) => inputs.FindIndex(line => line.Id == lineId);

    /// <summary>Sets the display name without naming a customer.</summary>
    public void SetCustomerDisplayName(string displayName) => SetCustomer(Guid.Empty, displayName);

    /// <param name="customerUid">The db customer; <see cref="Guid.Empty"/> for a walk-in.</param>
    public void SetCustomer(Guid customerUid, string displayName)
        => SetCustomer(customerUid, displayName, CustomerGroupDiscount.None);

    /// <summary>
    /// Sets the customer AND the group the cart prices under, in one step: the held lines are re-priced for
    /// the new group, and a re-price the recalculation refuses leaves the previous customer in place.
    /// </summary>
    public CartOperationResult SetCustomer(Guid customerUid, string displayName, CustomerGroupDiscount group)
    {
        ArgumentNullException.ThrowIfNull(displayName);
        if (IsFinalised)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedFinalised, 0, 0, null, null);
        }
        // The report of lines lowered to their MRP is emptied up front. A refused or no-op call
        // therefore leaves it empty rather than stale.
        MrpLoweredByCustomer = [];
        // A walk-in never carries a group, whatever group the caller passes.
        var repricedGroup = customerUid == Guid.Empty ? CustomerGroupDiscount.None : group;

        var candidate = RepricedFor(repricedGroup, out var lowered);
        // Inputs are compared by value. Unchanged facts on every line mean the group change needs
        // no recalculation.
        var repriced = !candidate.SequenceEqual(inputs);
        // Setting the same customer, name and group with nothing re-priced is applied without a
        // revision bump or a Changed event.
        if (CustomerUid == customerUid
            && string.Equals(CustomerDisplayName, displayName, StringComparison.Ordinal)
            && repricedGroup == customerGroup && !repriced)
        {
            return new CartOperationResult(CartOperationOutcome.Applied, 0, 0, null, null);
        }

        // Restored on a refusal: a half-moved customer would put THIS sale on the previous customer's name
        // AND price.
        var (previousUid, previousName, previousGroup) = (CustomerUid, CustomerDisplayName, customerGroup);
        CustomerUid = customerUid;
        CustomerDisplayName = displayName;

        // A change of name or id alone that re-prices nothing bumps the revision and notifies, but
        // does not recalculate.
        if (repricedGroup == previousGroup && !repriced)
        {
            revision++;
            Changed?.Invoke(this, EventArgs.Empty);
            return new CartOperationResult(CartOperationOutcome.Applied, 0, 0, null, null);
        }

        // The group is installed before TryCommit because Replace recalculates under the held
        // group.
        customerGroup = repricedGroup;
        if (!TryCommit(candidate, out var commit))
        {
            customerGroup = previousGroup;
            CustomerUid = previousUid;
            CustomerDisplayName = previousName;
            return commit;
        }
        // The lowered lines are published only after the commit holds.
        MrpLoweredByCustomer = lowered;
        return new CartOperationResult(CartOperationOutcome.Applied, 0, 0, null, null, null, null, lowered);
    }

    /// <summary>
    /// The cart's supplier of customer group prices. Which customer the cart prices at is decided at the
    /// boundary and passed IN (<see cref="SetCustomer(Guid, string, CustomerGroupDiscount)"/>) — this object
    /// holds the facts, never the decision.
    /// </summary>
    public void UseGroupPrices(ICartGroupPrices prices)
    {
        ArgumentNullException.ThrowIfNull(prices);
        groupPrices = prices;
    }

    /// <summary>
    /// The cart's supplier of pack levels, held like <see cref="ICartGroupPrices"/>.
    /// </summary>
    public void UsePackLevels(ICartPackCatalogue catalogue)
    {
        ArgumentNullException.ThrowIfNull(catalogue);
        packCatalogue = catalogue;
        // Cached levels belong to the previous catalogue, so they are dropped when a new one is
        // installed.
        packs.Clear();
    }

    /// <summary>The pack levels a product can be sold in: not archived, sold, and priced above zero.</summary>
    public IReadOnlyList<PackLevel> LevelsFor(Guid productUid)
    {
        if (productUid == Guid.Empty || PacksOf(productUid) is not { } product)
        {
            return [];
        }
        // Archived levels, levels not sold, and levels with no price or a zero price are never
        // offered.
        return [.. product.Levels.Where(level =>
            !level.IsArchived && level.IsSold && level.SellPrice is { IsZero: false })];
    }

    /// <summary>The product's own unit, when the catalogue knows the product's pack levels.</summary>
    public Unit? OwnUnitOf(Guid productUid) =>
        productUid == Guid.Empty ? null : PacksOf(productUid)?.OwnUnit;

    /// <summary>
    /// The figures on a stock refusal: the quantity the product would hold, and a pack breakdown of what is
    /// available when the product has pack levels.
    /// </summary>
    private (Quantity? Available, PackBreakdownResult? Breakdown) RefusalFacts(Guid productUid,
        NegativeStockDecision decision)
    {
        // The available figure here is the decision's, which is in base units, not the unit the
        // cashier typed.
        var held = decision.Available;
        var short_ = decision.Shortfall;
        // This is the quantity the product would then stand at: what is available plus the
        // (signed) shortfall. It is null unless both figures are known.
        var would = held is { } have && short_ is { } deficit ? have + deficit : (Quantity?)null;
        // A breakdown is offered only when something is available and the product has pack levels.
        // Zero or negative stock has nothing to break down.
        var breakdown = held is { ScaledUnits: > 0 } available && productUid != Guid.Empty
            && PacksOf(productUid) is { Levels: { Count: > 0 } levels } product
                ? PackBreakdown.Of(available, levels, product.OwnUnit)
                : null;
        return (would, breakdown);
    }

    /// <summary>
    /// Whether a quantity has a BASE quantity at all: an amount too large to convert has no base figure, and a
    /// refusal must never throw out of TryCommit's call frame.
    /// </summary>
    private static bool FitsBase(Quantity quantity)
    {
        try
        {
            // Only the conversion's overflow is of interest; its result is discarded.
            quantity.ToBase();
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    private CartPackProduct? PacksOf(Guid productUid)
    {
        if (packCatalogue is null)
        {
            return null;
        }
        if (packs.TryGetValue(productUid, out var cached))
        {
            return cached;
        }
        // A single product is looked up through the batch call with a one-element list.
        packCatalogue.FindMany([productUid]).TryGetValue(productUid, out var product);
        // Remembered even when null, or every re-price of a plain product would ask the catalogue again.
        packs[productUid] = product;
        return product;
    }

    /// <summary>
    /// Asks the catalogue for the ladders this candidate's products have not already been asked, in one
    /// round trip. A product on its own unit has no levels to match.
    /// </summary>
    private void EnsurePacks(List<CartLineInput> candidate)
    {
        if (packCatalogue is null)
        {
            return;
        }
        var unknown = new List<Guid>();
        foreach (var line in candidate)
        {
            // Only lines sold in a multiple unit need pack levels. A product is asked for once
            // even when it appears on several lines.
            if (line.ProductUid != Guid.Empty && line.Quantity.Unit.FactorToBase > 1
                && !packs.ContainsKey(line.ProductUid) && !unknown.Contains(line.ProductUid))
            {
                unknown.Add(line.ProductUid);
            }
        }
        if (unknown.Count == 0)
        {
            return;
        }
        var found = packCatalogue.FindMany(unknown);
        foreach (var productUid in unknown)
        {
            // Products the catalogue did not return are cached as null, the same as in PacksOf.
            packs[productUid] = found.TryGetValue(productUid, out var product) ? product : null;
        }
    }

    /// <summary>A line's pack level, when its unit names one of the product's levels. Null for own-unit lines.</summary>
    private (CartPackProduct Product, PackLevel Level)? PackOf(CartLineInput line)
    {
        var unit = line.Quantity.Unit;
        // A line in a unit of factor 1 or less is an own-unit line and never matched to a pack
        // level.
        if (packCatalogue is null || line.ProductUid == Guid.Empty || unit.FactorToBase <= 1
            || PacksOf(line.ProductUid) is not { } product)
        {
            return null;
        }
        foreach (var level in product.Levels)
        {
            // A level is matched only when its factor reduces to the product's own unit and the
            // resulting unit equals the line's unit exactly.
            if (PackLevel.TryGetRootFactor(level.Factor, product.OwnUnit, out _)
                && level.AsUnit(product.OwnUnit).Equals(unit))
            {
                return (product, level);
            }
        }
        return null;
    }

    /// <summary>
    /// A line sold in a pack level, with its count measured in the product's OWN units. Null for own-unit
    /// lines.
    /// </summary>
    private CartLinePack? PackFactsFor(CartLineInput line)
    {
        if (PackOf(line) is not { } matched)
        {
            return null;
        }
        Quantity baseQuantity;
        try
        {
            // The count in the product's own units; the same overflow FitsBase guards against on
            // entry.
            baseQuantity = line.Quantity.ToBase();
        }
        catch (OverflowException)
        {
            // One count too large to express cannot be broken down either.
            return null;
        }
        var available = stock.Available(line.ProductUid, line.Quantity.Unit);
        // As in RefusalFacts, a breakdown is built only for a positive available quantity.
        var breakdown = available is { ScaledUnits: > 0 }
            ? PackBreakdown.Of(available.Value, matched.Product.Levels, matched.Product.OwnUnit)
            : null;
        return new CartLinePack(matched.Level.Uid, matched.Level.UnitCode, matched.Level.Factor,
            matched.Product.OwnUnit, baseQuantity, available, breakdown);
    }

    /// <summary>
    /// The line with the held customer group's price facts folded in: a pack line takes the group's minimum
    /// for its level, any other line the group's price and floor.
    /// </summary>
    private CartLineInput ForHeldGroup(CartLineInput line)
    {
        // No supplier, no group, or a line with no catalogue product leaves the line exactly as
        // entered.
        if (groupPrices is null || customerGroup.IsNone || line.ProductUid == Guid.Empty)
        {
            return line;
        }
        var facts = groupPrices.Find(customerGroup.GroupUid, line.ProductUid);
        // A line whose unit names no pack level is treated as an own-unit line and takes the
        // group's price and floor.
        if (PackOf(line) is not { } matched)
        {
            return UnderGroup(line, facts, false);
        }
        return UnderGroupPack(line, facts, matched.Level);
    }

    /// <summary>A pack line under a group: the group's minimum scaled to the level, or the line's own price when it cannot be.</summary>
    private static CartLineInput UnderGroupPack(CartLineInput line, CartGroupPrice facts, PackLevel level)
    {
        try
        {
            return line with { MinimumUnitPrice = PackPricing.MinimumFor(facts.Minimum, level.Factor) };
        }
        catch (OverflowException)
        {
            // When the group minimum cannot be scaled to the level without overflow, the line's
            // own price becomes its minimum. That price then cannot fall below it.
            return line with { MinimumUnitPrice = line.UnitPrice };
        }
    }

    /// <summary>
    /// The cart's lines re-priced for <paramref name="held"/>. A group price above a line's MRP is lowered to
    /// the MRP, and each line so lowered is reported in <paramref name="lowered"/>.
    /// </summary>
    private List<CartLineInput> RepricedFor(CustomerGroupDiscount held, out List<MrpCappedLine> lowered)
    {
        // A copy is re-priced. The installed inputs are untouched until TryCommit accepts the
        // copy.
        var candidate = inputs.ToList();
        lowered = [];
        if (groupPrices is null)
        {
            return candidate;
        }
        // Pack levels are loaded first, so PackOf below can tell pack lines from own-unit lines
        // without another catalogue call per line.
        EnsurePacks(candidate);
        // Only lines of a catalogue product are looked up. Without a group, only lines still at a
        // group deal price are looked up, because only those need undoing.
        var productUids = inputs
            .Where(line => line.ProductUid != Guid.Empty && (!held.IsNone || line.PriceSource == PriceSource.GroupDeal))
            .Select(line => line.ProductUid)
            .Distinct()
            .ToArray();
        if (productUids.Length == 0)
        {
            return candidate;
        }
        // With no group held, the facts are asked for under Guid.Empty. That lets lines still at a
        // group deal price be put back to retail.
        var found = groupPrices.FindMany(held.IsNone ? Guid.Empty : held.GroupUid, productUids);
        for (var i = 0; i < candidate.Count; i++)
        {
            if (found.TryGetValue(candidate[i].ProductUid, out var facts))
            {
                // A pack line takes only the group's minimum scaled to its level. Its price is not
                // replaced by the group's set price.
                if (PackOf(candidate[i]) is { } matched)
                {
                    candidate[i] = UnderGroupPack(candidate[i], facts, matched.Level);
                }
                else
                {
                    var original = candidate[i];
                    var grouped = UnderGroup(original, facts, IsCappedFromRetail(original, facts));
                    var capped = CapAtMrp(grouped);
                    // A line is reported as lowered only when the ceiling actually produced a new
                    // line, and its price ended below the price it had before the re-price. A line
                    // already at MRP is not reported again.
                    if (grouped.Mrp is { } mrp && !ReferenceEquals(capped, grouped) && capped.UnitPrice != original.UnitPrice)
                    {
                        // The reported price is the group price that crossed the MRP, before it
                        // was lowered.
                        lowered.Add(new MrpCappedLine(original.ProductName, mrp, grouped.UnitPrice));
                    }
                    candidate[i] = capped;
                }
            }
        }
        return candidate;
    }

    /// <summary>
    /// Whether a retail-priced line sits at its MRP only because its retail price was above the MRP.
    /// </summary>
    private bool IsCappedFromRetail(CartLineInput line, CartGroupPrice facts)
    {
        // This applies only to a retail, tax-inclusive line sitting exactly at its MRP, whose
        // catalogue retail price differs from that MRP. Any other line is not treated as capped
        // from retail.
        if (line.PriceSource == PriceSource.OverrideItem && line.PriceIsTaxInclusive
            && line.Mrp is { } mrp && line.UnitPrice == mrp
            && facts.Retail is { } retail && retail != mrp)
        {
            return MrpCeiling.ExceedsAtSave(retail, facts.PriceIsTaxInclusive ?? line.PriceIsTaxInclusive,
                line.TaxComponentRates, mrp, roundingMode);
        }
        return false;
    }

    private CartLineInput CapAtMrp(CartLineInput line)
    {
        if (line.Mrp is null || line.PriceSource == PriceSource.OverrideManual)
        {
            return line;
        }
        try
        {
            return MrpCeiling.Exceeds(line, currency, roundingMode) ? MrpCeiling.PricedAtMrp(line) : line;
        }
        catch (CartCalculationException)
        {
            return line;
        }
    }

    /// <summary>
    /// A line under a group's price facts: the group's floor always applies; a group or retail price becomes
    /// the group's set price, and a group price with no set price goes back to retail.
    /// </summary>
    private static CartLineInput UnderGroup(CartLineInput line, CartGroupPrice facts, bool cappedFromRetail = false)
    {
        // The floor is set on every line this reaches, even one whose price is left alone.
        var minimum = LineFloor.Of(line, facts.Minimum);
        var floored = line with { MinimumUnitPrice = minimum };
        var groupPriced = line.PriceSource == PriceSource.GroupDeal;
        // A line counts as at retail when it is item-priced and either equals the group's retail
        // price or sits at MRP only because retail crossed it. That second case lets a capped line
        // still move to the group's set price.
        var atRetail = line.PriceSource == PriceSource.OverrideItem && facts.Retail is { } retail
            && (line.UnitPrice == retail || cappedFromRetail);
        // The set price goes through GroupUnitPrice with the floor. Only the price it yields is
        // used; the second part of its result is not.
        if (facts.SetPrice is { } setPrice && (groupPriced || atRetail))
        {
            return floored with
            {
                UnitPrice = GroupUnitPrice.ForSetPrice(setPrice, minimum).Item1,
                PriceSource = PriceSource.GroupDeal,
                PriceIsTaxInclusive = facts.PriceIsTaxInclusive ?? line.PriceIsTaxInclusive,
            };
        }
        // A line at a group deal whose group now has no set price goes back to the catalogue
        // retail price and becomes item-priced again.
        if (groupPriced && facts.SetPrice is null && facts.Retail is { } retailPrice)
        {
            return floored with
            {
                UnitPrice = retailPrice,
                PriceSource = PriceSource.OverrideItem,
                PriceIsTaxInclusive = facts.PriceIsTaxInclusive ?? line.PriceIsTaxInclusive,
            };
        }
        // Any other line keeps its price and takes only the group's floor.
        return floored;
    }

    public void SetSalesperson(Guid salespersonUid)
    {
        // A finalised cart or an unchanged salesperson does nothing, with no revision bump and no
        // event.
        if (IsFinalised || SalespersonUid == salespersonUid)
        {
            return;
        }
        SalespersonUid = salespersonUid;
        // The salesperson is a document field: the revision makes the side-panel refresh observe the change.
        revision++;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sets the <see cref="FoodServiceOrderType"/> the bill is being served as.
    /// </summary>
    public void SetOrderType(FoodServiceOrderType orderType)
    {
        // An unchanged order type is not a change, so nothing is notified.
        if (IsFinalised || OrderType == orderType)
        {
            return;
        }
        OrderType = orderType;
        // The side-panel binding refreshes on the change notification.
        revision++;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Marks the cart finalised after the sale was accepted, so no later change can reach it. Idempotent.
    /// </summary>
    public void MarkFinalised()
    {
        if (IsFinalised)
        {
            return;
        }
        // Finalising bumps the revision so observers see the cart become read-only.
        IsFinalised = true;
        revision++;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Captures the cart's lines, selection, customer name and bill discount for a later <see cref="Restore"/>.</summary>
    public CartSnapshot Capture() =>
        new SalesCartSnapshot(this, [.. inputs], selectedLineIndex, CustomerDisplayName, nextLineId,
            invoiceDiscount, OrderType);

    /// <summary>
    /// Restores the in-memory snapshot <paramref name="snapshot"/> was captured from. Only a snapshot this
    /// cart issued can be restored here.
    /// </summary>
    public void Restore(CartSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The snapshot must have been issued by this very instance; reference identity is checked,
        // not equal contents.
        if (snapshot is not SalesCartSnapshot stored || !ReferenceEquals(stored.Owner, this))
        {
            // An exception and not a refusal result: a snapshot of another cart's lines has no
            // CartOperationOutcome that names it. The caller passing the wrong cart is a coding defect.
            throw new ArgumentException(
                "This snapshot was issued by a different cart. Restoring it here would put another cart's lines " +
                "on this screen with nothing to say they were not this cashier's (POS-386).",
                nameof(snapshot));
        }
        // The invoice slot is set first so the commit's recalculation reads it.
        invoiceDiscount = stored.InvoiceDiscount;
        Replace(stored.Lines.ToList());
        // The line id counter is taken from the snapshot after the lines are in place. Ids handed
        // out after the capture may therefore be handed out again after this restore.
        nextLineId = stored.NextLineId;
        CustomerDisplayName = stored.CustomerDisplayName;
        SelectedLineIndex = stored.SelectedLineIndex;
        OrderType = stored.OrderType;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Removes every line and puts the cart back to its untouched state. Already empty is not an error: the
    /// cart is already where a clear would leave it.
    /// </summary>
    public void Clear()
    {
        if (IsFinalised)
        {
            return;
        }
        if (inputs.Count == 0)
        {
            // Already the untouched state — but SalespersonUid is part of that state: naming the day's
            // salesperson and voiding must not leave that person signed onto the next customer's sale.
            if (SalespersonUid != Guid.Empty)
            {
                SalespersonUid = Guid.Empty;
                revision++;
                Changed?.Invoke(this, EventArgs.Empty);
            }
            return;
        }
        // A bill discount typed and then voided must not survive into the next customer's cart.
        invoiceDiscount = ManualDiscount.None;
        // Cached pack levels are dropped with the lines, so the next sale asks the catalogue
        // afresh.
        packs.Clear();
        Replace([]);
        // Replace already moves the selection to -1 on an empty cart. Setting it here keeps a
        // cleared cart at no selection.
        SelectedLineIndex = -1;
        OrderType = null;
        SalespersonUid = Guid.Empty;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Loads a previously saved sale back into an EMPTY cart so an un-issued invoice can be reopened and
    /// edited. The lines are restored as saved rather than re-added, because a re-derived discount is exactly
    /// how a reopened sale quietly becomes a different sale than the one that was issued.
    /// </summary>
    /// <param name="restored">The sale's resolved lines, every one carrying its quantity and price.</param>
    /// <param name="restoredInvoiceDiscount">
    /// The bill discount the sale owned; NONE by default, so a leftover bill discount on this cart never rides
    /// onto the reopened sale.
    /// </param>
    public void RestoreFromProjection(IReadOnlyList<CartLineInput> restored, string customerDisplayName, int selectedLineIndex,
        ManualDiscount restoredInvoiceDiscount = default, FoodServiceOrderType? orderType = null, Guid customerUid = default,
        CustomerGroupDiscount customerGroup = default, Guid salespersonUid = default)
    {
        ArgumentNullException.ThrowIfNull(restored);
        ArgumentNullException.ThrowIfNull(customerDisplayName);
        // A reopen only ever starts from an empty cart. A cart holding lines throws rather than
        // mixing two sales.
        if (inputs.Count != 0)
        {
            // Appending restored lines onto a cart that already has lines is not a reopen, it is a cart
            // that now contains more than one sale.
            throw new InvalidOperationException(
                "A cart that already holds lines cannot be restored into; the restored lines would be sold to whoever " +
                "is standing at the counter now (POS-087).");
        }

        // A default argument installs ManualDiscount's default value. Any bill discount this cart
        // held is replaced rather than kept.
        invoiceDiscount = restoredInvoiceDiscount;
        packs.Clear();
        // Restored WITH the sale's customer group; a walk-in has none.
        this.customerGroup = customerUid == Guid.Empty ? CustomerGroupDiscount.None : customerGroup;
        Replace(restored.ToList());
        // The next id is one past the largest restored id. With no restored lines it is 1.
        // Example: restored ids 3, 7 and 5 make the next id 8.
        var maximum = 0L;
        foreach (var line in restored)
        {
            maximum = Math.Max(maximum, line.Id);
        }
        nextLineId = maximum + 1;
        CustomerUid = customerUid;
        CustomerDisplayName = customerDisplayName;
        SelectedLineIndex = selectedLineIndex;
        OrderType = orderType;
        SalespersonUid = salespersonUid;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public void RestoreFrom(CartStateProjection saved)
    {
        ArgumentNullException.ThrowIfNull(saved);
        RestoreFromProjection(saved.Lines, saved.CustomerDisplayName, saved.SelectedLineIndex,
            saved.InvoiceDiscount, saved.OrderType, saved.CustomerUid, saved.CustomerGroup, saved.SalespersonUid);
    }

    /// <summary>
    /// A port-shaped view of this cart's persistable state.
    /// </summary>
    public CartStateProjection Projection(Guid registerUid, Guid branchUid) => new()
    {
        RegisterUid = registerUid,
        BranchUid = branchUid,
        Mode = Mode,
        CustomerDisplayName = CustomerDisplayName,
        CustomerUid = CustomerUid,
        CustomerGroup = customerGroup,
        SelectedLineIndex = SelectedLineIndex,
        Currency = currency,
        RoundingMode = roundingMode,
        InvoiceDiscount = invoiceDiscount,
        Lines = ResolvedLines(),
        OrderType = OrderType,
        SalespersonUid = SalespersonUid,
    };

    public IReadOnlyList<CartLineInput> ResolvedLines() => [.. inputs];

    /// <summary>
    /// The committed lines as a sale draft carries them: each input beside the calculation the cart
    /// committed for it, and whether it is sold by a pack above the product's own unit.
    /// </summary>
    public IReadOnlyList<SaleDraftLine> DraftLines()
    {
        // Bounded by both counts, since the committed calculation has one line per input.
        var count = Math.Min(inputs.Count, calculation.Lines.Count);
        var lines = new SaleDraftLine[count];
        for (var i = 0; i < count; i++)
        {
            var input = inputs[i];
            lines[i] = new SaleDraftLine(input, calculation.Lines[i],
                PackFactor.Of(input.Quantity.Unit, OwnUnitOf(input.ProductUid)) > 1);
        }
        return lines;
    }

    /// <summary>
    /// Recalculates <paramref name="next"/> and, when it holds, installs it; when it does not, installs
    /// nothing, raises no change notification, and returns the outcome the fault means. This is the only way
    /// lines and totals reach the cart.
    /// </summary>
    private bool TryCommit(List<CartLineInput> next, out CartOperationResult failure,
        Func<int>? selectAfter = null)
    {
        try
        {
            Replace(next);
        }
        catch (CartCalculationException exception)
        {
            // Every calculator fault becomes a refusal result rather than an exception. A fault
            // with no named outcome maps to RefusedNotCalculable.
            var outcome = exception.Fault switch
            {
                CartCalculationFault.QuantityRange => CartOperationOutcome.RefusedQuantityRange,
                CartCalculationFault.DiscountExceedsBill => CartOperationOutcome.RefusedDiscountExceedsBill,
                CartCalculationFault.NothingDiscountable => CartOperationOutcome.RefusedNothingDiscountable,
                _ => CartOperationOutcome.RefusedNotCalculable,
            };
            failure = new CartOperationResult(outcome, 0, 0, null, null);
            return false;
        }

        failure = default;
        // The selection is resolved only after Replace has installed the new order. A callback
        // that reads IndexOf therefore sees the committed positions.
        if (selectAfter is not null)
        {
            SelectedLineIndex = selectAfter();
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// <see cref="TryCommit"/>, and when the change leaves the bill discount nothing to discount and the caller
    /// allowed it, the bill discount is dropped and the change committed without it; the drop is reported in
    /// <paramref name="dropped"/>.
    /// </summary>
    private bool TryCommitMayDroppingBillDiscount(List<CartLineInput> next, out CartOperationResult failure,
        Func<int>? selectAfter, bool mayDropBillDiscount, CartLineInput edited, BillDiscountDropCause cause,
        out BillDiscountDropped? dropped)
    {
        dropped = null;
        if (TryCommit(next, out failure, selectAfter))
        {
            return true;
        }
        // Only the "nothing left to discount" refusal is ever retried. Any other refusal, or a
        // cart with no bill discount, returns the first failure unchanged.
        if (!mayDropBillDiscount || failure.Outcome != CartOperationOutcome.RefusedNothingDiscountable
            || invoiceDiscount.IsNone)
        {
            return false;
        }
        // The bill discount is taken off only for a second attempt. The figure it was worth is
        // read from the last committed calculation before that attempt. Its sign is flipped so the
        // reported amount is what the customer loses.
        var kept = invoiceDiscount;
        var amount = -calculation.InvoiceDiscount;
        invoiceDiscount = ManualDiscount.None;
        // If the change still fails without the bill discount, the discount is put back. A failed
        // edit then leaves both the lines and the bill discount exactly as they were.
        if (!TryCommit(next, out failure, selectAfter))
        {
            invoiceDiscount = kept;
            return false;
        }
        dropped = new BillDiscountDropped(kept, amount, edited.Id, edited.ProductUid, edited.ProductName, cause);
        return true;
    }

    /// <summary>
    /// Recalculates <paramref name="next"/> and installs it with its display lines. Throws
    /// <see cref="CartCalculationException"/> without changing anything when the calculator refuses.
    /// </summary>
    private void Replace(List<CartLineInput> next)
    {
        EnsurePacks(next);
        ClearStaleDiscountChoices(next);
        var recalculated = CartCalculator.Recalculate(next, currency, roundingMode, roundOffPolicy, invoiceDiscount, customerGroup);
        var built = new ISalesCartLine[next.Count];
        for (var i = 0; i < next.Count; i++)
        {
            // By default a line counts as having displaced another discount when it carries its
            // own manual discount, or when the customer's group gives a discount that would reach
            // this line. It does not reach a line whose discount is prohibited or one already at
            // the group's deal price.
            var replacedOtherDiscount = !next[i].Discount.IsNone
                || customerGroup.GivesDiscount && !next[i].DiscountProhibited && next[i].PriceSource != PriceSource.GroupDeal;
            // Once the calculator has applied a discount stack, its own record of what was set
            // aside replaces that guess. Only an item or group discount set aside counts as
            // displaced.
            if (recalculated.Lines[i].StackApplied != 0)
            {
                replacedOtherDiscount = (recalculated.Lines[i].StackSetAside
                    & (DiscountSources.LineDiscount | DiscountSources.GroupDiscount)) != 0;
            }
            // The display lines are built in full before anything is installed. If the calculator
            // threw above, the cart's inputs, lines and totals are all still the previous
            // commit's.
            built[i] = new SalesCartLine(next[i], recalculated.Lines[i], PackFactsFor(next[i]), replacedOtherDiscount, roundingMode);
        }
        // From here down, the installed state moves together: inputs, display lines, calculation,
        // totals, quantity, conflicts and revision all come from the same candidate.
        inputs.Clear();
        inputs.AddRange(next);
        lines = built;
        calculation = recalculated;
        totals = recalculated.Totals;
        totalQuantityScaledUnits = recalculated.TotalQuantityScaledUnits;
        // Conflicts are recomputed from the installed inputs on every commit, so a question about
        // discounts never outlives the lines it was asked about.
        discountConflicts = FindDiscountConflicts(inputs);
        revision++;
        // Removing lines can leave the selection pointing past the end. It is pulled back to the
        // last line, or to -1 when the cart is now empty, so the selection never indexes a line
        // that is gone.
        if (selectedLineIndex >= lines.Length)
        {
            selectedLineIndex = lines.Length - 1;
        }
    }

    /// <summary>
    /// An applied add is a merge unless the cart grew. Any outcome without an entry verdict throws
    /// rather than being reported as something else.
    /// </summary>
    private static CartEntryVerdict VerdictFor(CartOperationOutcome outcome, bool grew) => outcome switch
    {
        CartOperationOutcome.Applied => grew ? CartEntryVerdict.Appended : CartEntryVerdict.Merged,
        CartOperationOutcome.RefusedFinalised => CartEntryVerdict.RefusedFinalised,
        CartOperationOutcome.RefusedNoPrice => CartEntryVerdict.RefusedNoPrice,
        CartOperationOutcome.RefusedNegativeQuantity
            or CartOperationOutcome.RefusedQuantityRange
            or CartOperationOutcome.RefusedDeviceIsOne => CartEntryVerdict.RefusedQuantity,
        CartOperationOutcome.RefusedNotCalculable => CartEntryVerdict.RefusedNotCalculable,
        CartOperationOutcome.RefusedNegativeStock or CartOperationOutcome.RefusedBatchShort => CartEntryVerdict.RefusedNegativeStock,
        CartOperationOutcome.RefusedNeedsApproval => CartEntryVerdict.RefusedNeedsApproval,
        CartOperationOutcome.RefusedSerialInCart => CartEntryVerdict.RefusedSerialInCart,
        _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome,
            "An add returned an outcome the entry contract cannot name. Adding a member to CartEntryVerdict is the fix; " +
            "mapping it onto Unavailable would tell a cashier with an open cart that there is no cart."),
    };

    /// <summary>
    /// What the chosen batch holds and what the cart would take of it, when that is more: a line draws on its one
    /// batch and a batch never goes below zero, whatever the stock policy. The line at
    /// <paramref name="replacing"/> is counted at <paramref name="quantity"/>.
    /// </summary>
    private (Quantity Held, Quantity Wanted)? LotShort(Guid? batchUid, Quantity quantity, int replacing)
    {
        if (batchUid is not { } lot || stock.AvailableInLot(lot, quantity.Unit) is not { } held)
        {
            return null;
        }

        var wanted = quantity.ToBase().ScaledUnits + inputs.Where((line, at) => at != replacing && line.BatchUid == lot)
            .Sum(line => line.Quantity.ToBase().ScaledUnits);
        return wanted > held.ScaledUnits ? (held, Quantity.FromScaledUnits(wanted, held.Unit)) : null;
    }

    /// <summary>The stock verdict for an add, judged on everything of the product the cart would then hold.</summary>
    private NegativeStockDecision DecideNegativeStock(CartAddRequest request, Quantity? available)
    {
        if (!request.AffectsStock || available is not { } have)
        {
            // A request that does not affect stock, or a product with no stock figure, is always
            // sufficient.
            return new NegativeStockDecision(NegativeStockVerdict.Sufficient, available, null);
        }
        var wouldTake = WouldTake(request);
        // Quantities that cannot be brought to one base are not compared, so no stock refusal is
        // made.
        if (!wouldTake.Unit.SharesBaseWith(have.Unit))
        {
            return new NegativeStockDecision(NegativeStockVerdict.Sufficient, have, null);
        }
        return NegativeStock.Decide(NegativeStock.Resolve(true, null, null, negativeStockPolicy()),
            wouldTake, have.ToBase());
    }

    /// <summary>
    /// The stock verdict for a quantity edit: only a raise is judged, on the product's quantity across every
    /// line of it.
    /// </summary>
    private NegativeStockDecision DecideNegativeStockForEdit(int index, CartLineInput line, Quantity requested,
        Quantity? available)
    {
        // Only a raise is judged; lowering or keeping a quantity never triggers a stock refusal.
        if (available is not { } have || requested <= line.Quantity)
        {
            return new NegativeStockDecision(NegativeStockVerdict.Sufficient, available, null);
        }
        var total = requested.ToBase();
        for (var i = 0; i < inputs.Count; i++)
        {
            if (i != index && inputs[i].ProductUid == line.ProductUid)
            {
                // Other lines of the same product add to the raised line's quantity, so the
                // question is asked once for the product.
                total += inputs[i].Quantity.ToBase();
            }
        }
        if (!total.Unit.SharesBaseWith(have.Unit))
        {
            return new NegativeStockDecision(NegativeStockVerdict.Sufficient, have, null);
        }
        return NegativeStock.Decide(NegativeStock.Resolve(true, null, null, negativeStockPolicy()),
            total, have.ToBase());
    }

    private Quantity WouldTake(CartAddRequest request)
    {
        // All quantities are summed in base units. Example: 2 packs of 6 plus 3 loose pieces come
        // to 15 base units.
        var total = request.Quantity.ToBase();
        foreach (var line in inputs)
        {
            if (line.ProductUid == request.ProductUid)
            {
                total += line.Quantity.ToBase();
            }
        }
        return total;
    }

    private static bool IsShort(Quantity requested, Quantity? available)
    {
        if (available is not { } have)
        {
            return false;
        }
        if (!requested.Unit.SharesBaseWith(have.Unit))
        {
            return false;
        }
        // A missing figure or unrelated units never count as short.
        return requested > have;
    }

    /// <summary>The lines whose discounts compete and need the cashier's choice.</summary>
    public IReadOnlyList<DiscountConflict> DiscountConflicts => discountConflicts;

    /// <summary>
    /// The question to put to the cashier about the competing discounts: for each line, its figure before any
    /// discount, what each competing source would take off, and its figure with none of them.
    /// </summary>
    public DiscountChoiceQuestion? DescribeDiscountConflicts()
    {
        if (discountConflicts.Count == 0)
        {
            return null;
        }
        var choiceLines = new List<DiscountChoiceLine>(discountConflicts.Count);
        var asked = DiscountSources.None;
        foreach (var conflict in discountConflicts)
        {
            var index = IndexOf(conflict.LineId);
            if (index >= 0)
            {
                var line = inputs[index];
                // The undiscounted figure is the baseline, and each source's amount is measured
                // from it.
                var before = FigureOrBefore(line, conflict.Present, DiscountSources.None, true);
                var amounts = new List<DiscountSourceAmount>(3);
                foreach (var source in new[] { DiscountSources.PromotionOffer, DiscountSources.LineDiscount, DiscountSources.GroupDiscount })
                {
                    if ((conflict.Present & source) != 0)
                    {
                        var after = FigureOrBefore(line, conflict.Present, source, false);
                        // Each source's amount is worked out with only that source applied.
                        // Example: a line of 100 that comes to 90 with the promotion alone shows
                        // 10 for the promotion.
                        amounts.Add(new DiscountSourceAmount(source, before - after));
                    }
                }
                var withNone = FigureOrBefore(line, conflict.Present, DiscountSources.None, false);
                choiceLines.Add(new DiscountChoiceLine(line.Id, line.ProductName, before, conflict.Present, amounts, withNone));
                asked |= conflict.Present;
            }
        }
        // The bill discount's presence is reported so the question can offer it alongside the line
        // sources.
        return choiceLines.Count != 0
            ? new DiscountChoiceQuestion(choiceLines, asked, !invoiceDiscount.IsNone)
            : null;
    }

    /// <summary>
    /// What the conflicting lines would come to under <paramref name="applied"/>, without committing it. Null
    /// when the calculator refuses the choice.
    /// </summary>
    public IReadOnlyList<DiscountChoiceResult>? PreviewDiscountChoice(DiscountSources applied)
    {
        if (discountConflicts.Count == 0)
        {
            return [];
        }
        var candidate = inputs.ToList();
        // A preview works on a copy and a standalone recalculation. Nothing is installed and no
        // event is raised.
        var changed = ApplyChoice(candidate, applied);
        CartCalculation preview;
        try
        {
            preview = CartCalculator.Recalculate(candidate, currency, roundingMode, roundOffPolicy, invoiceDiscount, customerGroup);
        }
        catch (CartCalculationException)
        {
            return null;
        }
        var results = new List<DiscountChoiceResult>(changed.Count);
        foreach (var index in changed)
        {
            var line = preview.Lines[index];
            // A line counts as held when any discount or group price stopped at its floor.
            var held = line.StackHeldBy.HasValue || line.PromotionHeldAtMinimum || line.BillShareHeld.HasValue
                || line.GroupPricing == GroupPriceSource.HeldAtMinimum;
            results.Add(new DiscountChoiceResult(candidate[index].Id, PriceFloor.FinalFigure(candidate[index], line),
                held, line.StackHeldBy, line.StackApplied));
        }
        return results;
    }

    /// <summary>Commits the cashier's choice among the competing discounts.</summary>
    public CartOperationResult SetDiscountChoice(DiscountSources applied)
    {
        if (IsFinalised)
        {
            return new CartOperationResult(CartOperationOutcome.RefusedFinalised, 0, 0, null, null);
        }
        if (discountConflicts.Count == 0)
        {
            return new CartOperationResult(CartOperationOutcome.Applied, 0, 0, null, null);
        }
        var candidate = inputs.ToList();
        ApplyChoice(candidate, applied);
        if (!TryCommit(candidate, out var failure))
        {
            return failure;
        }
        return new CartOperationResult(CartOperationOutcome.Applied, 0, 0, null, null);
    }

    /// <summary>Stamps the choice on every conflicting line of <paramref name="candidate"/>; returns their indexes.</summary>
    private List<int> ApplyChoice(List<CartLineInput> candidate, DiscountSources applied)
    {
        var changed = new List<int>(discountConflicts.Count);
        foreach (var conflict in discountConflicts)
        {
            var index = IndexOf(conflict.LineId);
            if (index >= 0)
            {
                // Only the sources this line actually faces can be chosen, plus the bill discount.
                var chosen = applied & (conflict.Present | DiscountSources.InvoiceDiscount);
                // A choice without any line-level discount means none at all, bill discount
                // included.
                if ((chosen & Triggers) == 0)
                {
                    chosen = DiscountSources.None;
                }
                var billSetAside = false;
                if (chosen != DiscountSources.None)
                {
                    // The bill bit is dropped when there is no bill discount. When there is one
                    // and it was not chosen, the line is marked as setting it aside.
                    if (invoiceDiscount.IsNone)
                    {
                        chosen &= ~DiscountSources.InvoiceDiscount;
                    }
                    else
                    {
                        billSetAside = (chosen & DiscountSources.InvoiceDiscount) == 0;
                    }
                }
                // The choice records what was asked, so ClearStaleDiscountChoices can tell when
                // the line's discounts have changed since.
                candidate[index] = candidate[index] with { DiscountChoice = new DiscountChoice(conflict.Present, chosen, billSetAside) };
                changed.Add(index);
            }
        }
        return changed;
    }

    /// <summary>
    /// A line's figure with only <paramref name="applied"/> of its discounts, or its undiscounted figure when
    /// <paramref name="useBefore"/> is set or the figure cannot be computed.
    /// </summary>
    private Money FigureOrBefore(CartLineInput line, DiscountSources present, DiscountSources applied, bool useBefore)
    {
        Money figure;
        try
        {
            if (useBefore)
            {
                figure = line.UnitPrice.Multiply(line.Quantity.ToDecimal(), roundingMode).RoundLineTotal(roundingMode).Value;
            }
            else
            {
                var chosen = line with { DiscountChoice = new DiscountChoice(present, applied, false) };
                // The line is recalculated on its own, without the bill discount, so the figure
                // shows only the line's sources.
                var alone = CartCalculator.Recalculate([chosen], currency, roundingMode, roundOffPolicy,
                    ManualDiscount.None, customerGroup);
                figure = PriceFloor.FinalFigure(chosen, alone.Lines[0]);
            }
        }
        catch (Exception exception) when (exception is CartCalculationException or OverflowException)
        {
            figure = line.UnitPrice.Multiply(line.Quantity.ToDecimal(), roundingMode).RoundLineTotal(roundingMode).Value;
        }
        return figure;
    }

    /// <summary>A choice made for a set of competing discounts lapses when the line's set of discounts changes.</summary>
    private void ClearStaleDiscountChoices(List<CartLineInput> next)
    {
        var group = customerGroup.GivesDiscount;
        for (var i = 0; i < next.Count; i++)
        {
            var choice = next[i].DiscountChoice;
            // A choice lapses once the set of sources the line faces differs from the set it was
            // asked about.
            if (choice.WasAsked && choice.Asked != DiscountStacking.PresentSources(next[i], group))
            {
                next[i] = next[i] with { DiscountChoice = DiscountChoice.None };
            }
        }
    }

    /// <summary>
    /// The line <paramref name="candidate"/> can merge into, or -1. A line's discount choice is carried onto the
    /// candidate when both face the same competing discounts, so the choice does not stop the merge.
    /// </summary>
    private int FindMergeTarget(CartLineInput candidate)
    {
        var group = customerGroup.GivesDiscount;
        var present = DiscountStacking.PresentSources(candidate, group);
        return inputs.FindIndex(line =>
        {
            var choice = line.DiscountChoice;
            // The existing line's choice is copied onto the candidate only when both face the same
            // sources the choice was made for. Otherwise the candidate is compared as it stands.
            var comparable = !choice.WasAsked || choice.Asked != present
                || choice.Asked != DiscountStacking.PresentSources(line, group)
                    ? candidate
                    : candidate with { DiscountChoice = choice };
            return line.CanMergeWith(comparable);
        });
    }

    private List<DiscountConflict> FindDiscountConflicts(IReadOnlyList<CartLineInput> lines)
    {
        var group = customerGroup.GivesDiscount;
        List<DiscountConflict>? conflicts = null;
        foreach (var line in lines)
        {
            var present = DiscountStacking.PresentSources(line, group);
            // DiscountStacking decides whether a line still needs the question given its choice
            // and present sources.
            if (DiscountStacking.NeedsQuestion(line.DiscountChoice, present))
            {
                (conflicts ??= []).Add(new DiscountConflict(line.Id, line.ProductName, present));
            }
        }
        return conflicts ?? [];
    }

    /// <summary>A committed line as the screen shows it.</summary>
    private sealed class SalesCartLine : ISalesCartLine
    {
        public SalesCartLine(CartLineInput input, CartLineCalculation calculated, CartLinePack? pack,
            bool replacedOtherDiscount, RoundingMode mode)
        {
            ProductUid = input.ProductUid;
            // The flag comes from OtherItems for this product id.
            IsOtherItem = OtherItems.Is(input.ProductUid);
            Pack = pack;
            ProductName = input.ProductName;
            Sku = input.Sku;
            Quantity = input.Quantity;
            UnitPrice = input.UnitPrice;
            Discount = calculated.Discount;
            Tax = calculated.Tax;
            LineTotal = calculated.Gross;
            HasNote = input.HasNote;
            HasStockWarning = input.HasStockWarning;
            PriceSource = input.PriceSource;
            Fired = input.Fired;
            PriceIsTaxInclusive = input.PriceIsTaxInclusive;
            SerialNo = input.SerialNo;
            Device = input.Device;
            WarrantyMonths = input.WarrantyMonths;
            ImageHash = input.ImageHash;
            TileColour = input.TileColour;
            Mrp = input.Mrp;
            // The saving is measured before the bill discount when the calculator reports that
            // figure, and otherwise on the final gross.
            MrpSaving = MrpSavings.LineSaving(input.Mrp, input.Quantity,
                calculated.GrossBeforeInvoiceDiscount ?? calculated.Gross, mode);
            // The extra saving combines the MRP saving with the line's and bill's discounts.
            MrpExtraSaving = MrpSavings.Extra(
                MrpSavings.LineSaving(input.Mrp, input.Quantity, calculated.GrossBeforeInvoiceDiscount ?? calculated.Gross, mode),
                calculated.Discount, calculated.InvoiceDiscount);
            Promotion = input.Promotion is { } promotion
                ? new CartLinePromotion(
                    promotion.Name,
                    calculated.PromotionOutcome,
                    -calculated.PromotionDiscount,
                    calculated.PromotionOutcome is PromotionOutcome.BeatenByManual or PromotionOutcome.BeatenByGroup or PromotionOutcome.SetAside
                        ? -(calculated.Discount - calculated.InvoiceDiscount)
                        : Money.Zero(calculated.Gross.Currency),
                    calculated.PromotionHeldAtMinimum,
                    calculated.PromotionOutcome == PromotionOutcome.Applied && replacedOtherDiscount)
                : null;
        }

        public Guid ProductUid { get; }
        public bool IsOtherItem { get; }
        public CartLinePack? Pack { get; }
        public string ProductName { get; }
        public string? Sku { get; }
        public Quantity Quantity { get; }
        public Money UnitPrice { get; }
        public Money Discount { get; }
        public Money Tax { get; }
        public Money LineTotal { get; }
        public bool HasNote { get; }
        public bool HasStockWarning { get; }
        public PriceSource PriceSource { get; }
        public bool Fired { get; }
        public bool PriceIsTaxInclusive { get; }
        public string? SerialNo { get; }
        public LineDevice Device { get; }
        public int? WarrantyMonths { get; }
        public string? ImageHash { get; }
        public string? TileColour { get; }
        public Money? Mrp { get; }
        public Money? MrpSaving { get; }
        public Money? MrpExtraSaving { get; }
        public CartLinePromotion? Promotion { get; }
    }

    /// <summary>An in-memory snapshot of this cart, restorable only into the cart that issued it.</summary>
    private sealed class SalesCartSnapshot : CartSnapshot
    {
        public SalesCartSnapshot(SalesCart owner, IReadOnlyList<CartLineInput> lines, int selectedLineIndex,
            string customerDisplayName, long nextLineId, ManualDiscount invoiceDiscount, FoodServiceOrderType? orderType)
        {
            InvoiceDiscount = invoiceDiscount;
            Owner = owner;
            Lines = lines;
            SelectedLineIndex = selectedLineIndex;
            CustomerDisplayName = customerDisplayName;
            NextLineId = nextLineId;
            OrderType = orderType;
        }

        public ManualDiscount InvoiceDiscount { get; }
        public SalesCart Owner { get; }
        public IReadOnlyList<CartLineInput> Lines { get; }
        public int SelectedLineIndex { get; }
        public string CustomerDisplayName { get; }
        public long NextLineId { get; }
        public FoodServiceOrderType? OrderType { get; }
        public override int LineCount => Lines.Count;
    }
}
