using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Network;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// Records every drawn line of a bulk import as ONE purchase bill and reports the verdict after that save.
/// </summary>
[EditionFeature(Feature.Purchases)]
public sealed class BulkCreatePurchaseRecorder
{
    private readonly RecordPurchaseOperation record;
    private readonly IStockedProductQuery products;
    private readonly ISupplierStore suppliers;
    private readonly Func<Guid, bool> isMedicine;
    private readonly Func<Guid> location;
    private readonly Currency currency;
    private readonly IPaymentFundsProbe? funds;
    private readonly BranchRoleSource? branchRole;

    public BulkCreatePurchaseRecorder(RecordPurchaseOperation record, IStockedProductQuery products, TalroVia.Application.Procurement.ISupplierStore suppliers, Func<Guid, bool> isMedicine, Func<Guid> location, Currency currency, BranchRoleSource? branchRole = null, IPaymentFundsProbe? funds = null)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(isMedicine);
        ArgumentNullException.ThrowIfNull(location);

        this.record = record;
        this.products = products;
        this.suppliers = suppliers;
        this.isMedicine = isMedicine;
        this.location = location;
        this.currency = currency;
        this.branchRole = branchRole;
        this.funds = funds;
    }

    /// <summary>The ONE purchase key for one creating run: the first 16 bytes of
    /// SHA-256("bulk-create-purchase:" + RunKey.ToString("N")), so every retry of the same run carries the same key.</summary>
    public static Guid PurchaseKeyOf(Guid runKey)
    {
        // The "N" format gives 32 hex digits with no braces or dashes, and the invariant culture
        // keeps the text identical on every machine, so the same run key always hashes to the same
        // purchase key.
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("bulk-create-purchase:" + runKey.ToString("N", CultureInfo.InvariantCulture)));
        return new Guid(hash.AsSpan(0, 16));
    }

    /// <summary>Summed in one currency: each line's unit cost times its quantity, accumulated line by line.</summary>
    public static Money TotalOf(IEnumerable<BulkCreatePurchaseLine> lines, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var total = Money.Zero(currency);
        foreach (var line in lines)
            total += line.UnitCost.Multiply(line.Quantity, RoundingMode.HalfEven);
        return total;
    }

    /// <summary>The refusal that stops the purchase before it is recorded, or null when it may go ahead.</summary>
    public BulkCreatePurchaseOutcome? Precheck(UserActor actor, BulkCreatePurchaseTerms terms, Money expectedTotal)
    {
        ArgumentNullException.ThrowIfNull(actor);
        if (terms is null)
            return Refused(BulkCreatePurchaseVerdict.TermsMissing, Guid.Empty);
        if (!actor.Permissions.Has(Permissions.PurchaseBillCreate))
            return Refused(BulkCreatePurchaseVerdict.NotPermitted, terms.RunKey) with { RefusedPermission = Permissions.PurchaseBillCreate.Name };
        // Paying from the cash drawer needs CashOut on top.
        if (terms.PaidFromCashDrawer && terms.AmountPaid.ScaledUnits > 0 && !actor.Permissions.Has(Permissions.CashOut))
            return Refused(BulkCreatePurchaseVerdict.NotPermitted, terms.RunKey) with { RefusedPermission = Permissions.CashOut.Name };

        var supplier = suppliers.Find(terms.SupplierUid);
        if (supplier is null || supplier.Status != SupplierStatus.Active)
            return Refused(BulkCreatePurchaseVerdict.SupplierUnknown, terms.RunKey);
        // A negative payment or one above the expected total is refused; a payment exactly equal
        // to the total passes.
        if (terms.AmountPaid.ScaledUnits < 0 || terms.AmountPaid > expectedTotal)
            return Refused(BulkCreatePurchaseVerdict.PaidExceedsTotal, terms.RunKey);
        // Read once here and again in RecordAsync; the two reads can differ if the location
        // changes in between.
        if (location() == Guid.Empty)
            return Refused(BulkCreatePurchaseVerdict.NoLocation, terms.RunKey);
        // Only a positive amount needs the account to hold the money.
        if (terms.AmountPaid.ScaledUnits > 0 && funds is not null)
        {
            bool fromDrawer = terms.PaidFromCashDrawer;
            // When the probe reports nothing held for the account, the guard is skipped and the
            // purchase may go ahead.
            if (funds.HeldBy(terms.AccountUid, fromDrawer) is { } held
                && !BelowZeroGuard.Decide(held, terms.AmountPaid, terms.AllowOverdraft, funds.PolicyNow).MayProceed)
                return Refused(BulkCreatePurchaseVerdict.AccountHoldsLess, terms.RunKey) with { Available = held, NeededNow = terms.AmountPaid, FromTill = fromDrawer };
        }
        return null;
    }

    /// <summary>Checks the main computer first, then the precheck, then records. Refusals carry the Lines so a later
    /// retry drives exactly those lines again.</summary>
    public async Task<BulkCreatePurchaseOutcome> RetryPurchaseAsync(UserActor actor, BulkCreatePurchaseTerms terms, IReadOnlyList<BulkCreatePurchaseLine> lines, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(terms);
        ArgumentNullException.ThrowIfNull(lines);

        // Only the main computer records purchases; a client is refused.
        if (branchRole is not null && await branchRole(cancellationToken).ConfigureAwait(false) == BranchRole.Client)
            return Refused(BulkCreatePurchaseVerdict.NotMainComputer, terms.RunKey) with { Lines = lines };
        // The expected total comes from the billable drawn lines only, leaving out any that RecordAsync
        // skips as unbillable, so the paid-amount check runs against the sum actually billed.
        var refusal = Precheck(actor, terms, TotalOf(lines.Where(line => LineOf(line, out _) is null), currency));
        return refusal is not null ? refusal with { Lines = lines } : await RecordAsync(actor, terms, lines, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Records the billable lines as one purchase. Lines that cannot be billed are reported as unbilled lines;
    /// <see cref="BulkCreatePurchaseOutcome.BillUid" /> stays empty on any refusal.</summary>
    public async Task<BulkCreatePurchaseOutcome> RecordAsync(UserActor actor, BulkCreatePurchaseTerms terms, IReadOnlyList<BulkCreatePurchaseLine> lines, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(terms);
        ArgumentNullException.ThrowIfNull(lines);
        if (lines.Count == 0)
            return Refused(BulkCreatePurchaseVerdict.NoLines, terms.RunKey);

        var drawn = new List<PurchaseLine>();
        var usedLines = new List<BulkCreatePurchaseLine>();
        var unbilled = new List<BulkCreateUnbilledLine>();
        foreach (var line in lines)
        {
            // Unbillable lines do not stop the run; they are collected with their row key so the
            // caller can report them.
            if (LineOf(line, out var purchaseLine) is { } reason)
                unbilled.Add(new BulkCreateUnbilledLine(line.RowKey, line.ProductUid, reason));
            else
            {
                drawn.Add(purchaseLine!.Value);
                usedLines.Add(line);
            }
        }
        // All lines were skipped, so nothing is recorded, and the unbilled list explains why.
        if (drawn.Count == 0)
            return Refused(BulkCreatePurchaseVerdict.NoLines, terms.RunKey) with { Unbilled = unbilled };

        // Computed from the converted purchase lines with no discount, matching the zero discount
        // sent in the request, so a replay of this same run returns an equal total.
        var expectedTotal = PurchaseTotals.From(drawn, Money.Zero(currency), currency).Total;
        var request = new RecordPurchase(
            terms.SupplierUid, location(), terms.SupplierBillNumber ?? string.Empty, string.Empty, drawn,
            BillDiscount: Money.Zero(currency), AmountPaid: terms.AmountPaid, AccountUid: terms.AccountUid,
            ReceivedAtUtc: terms.ReceivedAtUtc, Note: terms.Note ?? string.Empty, ClientKey: PurchaseKeyOf(terms.RunKey),
            PaymentMethodName: terms.PaymentMethodName ?? string.Empty, PaidFromCashDrawer: terms.PaidFromCashDrawer && terms.AmountPaid.ScaledUnits > 0,
            AllowOverdraft: terms.AllowOverdraft);

        // A payment refused for lack of funds is retried as an unpaid bill.
        bool paymentDeferred = false;
        Money? available = null;
        GuardedOutcome<PurchaseOutcome> guarded;
        try
        {
            guarded = await record.InvokeAsync(actor, request, cancellationToken).ConfigureAwait(false);

            // Only an executed call that was not applied, with a funds-related verdict and a
            // positive amount paid, is retried; any other refusal is reported as it stands.
            if (guarded.Verdict == GuardVerdict.Executed && !guarded.Result!.Applied
                && guarded.Result.Verdict is PurchaseVerdict.InsufficientFunds
                    or PurchaseVerdict.ExceedsDrawer
                && terms.AmountPaid.ScaledUnits > 0)
            {
                // Read before the retry replaces guarded, so the outcome can still report what the
                // account or drawer held when the payment was refused.
                available = guarded.Result.AvailableInAccount ?? guarded.Result.AvailableInDrawer;
                // The retry keeps the same idempotency key and lines but clears every payment
                // field, so the bill is recorded in full as outstanding.
                guarded = await record.InvokeAsync(actor, request with { AmountPaid = Money.Zero(currency), AccountUid = null, PaymentMethodName = string.Empty, PaidFromCashDrawer = false }, cancellationToken).ConfigureAwait(false);
                paymentDeferred = true;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
        {
            return new BulkCreatePurchaseOutcome(BulkCreatePurchaseVerdict.Failed, terms.RunKey, usedLines, unbilled) { Failure = exception };
        }

        if (guarded.Verdict != GuardVerdict.Executed)
            return new BulkCreatePurchaseOutcome(guarded.Verdict == GuardVerdict.PermissionDenied ? BulkCreatePurchaseVerdict.NotPermitted : BulkCreatePurchaseVerdict.Failed,
                terms.RunKey, usedLines, unbilled) { Guard = guarded.Verdict, RefusedPermission = guarded.Verdict == GuardVerdict.PermissionDenied ? guarded.Permission.Name : string.Empty };

        var purchase = guarded.Result!;
        if (!purchase.Applied)
            return new BulkCreatePurchaseOutcome(BulkCreatePurchaseVerdict.NotRecorded, terms.RunKey, usedLines, unbilled)
            {
                BillVerdict = purchase.Verdict,
                Available = purchase.AvailableInAccount ?? purchase.AvailableInDrawer,
            };
        // A replayed bill with a different total means the key belongs to another purchase.
        if (purchase.Replayed && purchase.Total != expectedTotal)
            return new BulkCreatePurchaseOutcome(BulkCreatePurchaseVerdict.KeyUsedByAnotherPurchase, terms.RunKey, usedLines, unbilled);
        return new BulkCreatePurchaseOutcome(purchase.Replayed ? BulkCreatePurchaseVerdict.AlreadyRecorded : BulkCreatePurchaseVerdict.Recorded, terms.RunKey, usedLines, unbilled)
        {
            BillUid = purchase.BillUid, BillNumber = purchase.DocumentNumber, ReceiptNumber = purchase.ReceiptNumber, PaymentNumber = purchase.PaymentNumber,
            Total = purchase.Total, Outstanding = purchase.Outstanding, PaymentDeferred = paymentDeferred, NeededNow = paymentDeferred ? terms.AmountPaid : null, Available = paymentDeferred ? available : null,
        };
    }

    private static BulkCreatePurchaseOutcome Refused(BulkCreatePurchaseVerdict verdict, Guid runKey)
        => new(verdict, runKey, Array.Empty<BulkCreatePurchaseLine>(), Array.Empty<BulkCreateUnbilledLine>());

    // The reason a drawn line cannot be billed, or null with the purchase line to bill.
    private BulkCreateUnbilledReason? LineOf(BulkCreatePurchaseLine line, out PurchaseLine? purchase)
    {
        // Set before any early return so the out value is null on every refusal path.
        purchase = null;
        if (products.Find(line.ProductUid) is not { } product)
            return BulkCreateUnbilledReason.UnknownProduct;
        if (product.Type != ProductType.Stocked)
            return BulkCreateUnbilledReason.NotStocked;
        if (product.HasVariants)
            return BulkCreateUnbilledReason.FamilyHeading;
        if (product.SerialTracked)
            return BulkCreateUnbilledReason.SerialTracked;
        if (product.TracksConsignments)
            return BulkCreateUnbilledReason.LotTracked;
        // Checked after the catalog checks, so a product that fails one of those is reported under
        // that reason instead of Medicine.
        if (isMedicine(line.ProductUid))
            return BulkCreateUnbilledReason.Medicine;
        if (line.UnitCost.ScaledUnits <= 0)
            return BulkCreateUnbilledReason.NoCost;
        // A unit whose base factor is NOT 1 (e.g. an 8-unit Carton) is supported: the line is costed in that
        // ordering unit and received as quantity x its factor in base units.
        // A qty finer than the unit's own decimal places is refused, never rounded away.
        var unit = product.ProductUnit ?? product.BaseUnit;
        // Example: with 2 decimal places, 1.25 passes but 1.255 rounds to 1.26, does not equal
        // itself, and is refused; zero and negative quantities are refused as well.
        if (line.Quantity <= 0 || decimal.Round(line.Quantity, unit.DecimalPlaces) != line.Quantity)
            return BulkCreateUnbilledReason.QuantityPrecision;
        var ordered = Quantity.FromDecimal(line.Quantity, unit);
        var toBase = ordered.ToBase();
        // A factor of zero or below is treated as 1, so such a unit takes the plain unit-cost
        // path.
        if (Math.Max(unit.FactorToBase, 1L) == 1L)
            // A factor-1 line takes the drawn unit cost as it is.
            purchase = new PurchaseLine(line.ProductUid, toBase, line.UnitCost, Money.Zero(currency));
        else
        {
            // Pin the line total to the amount the user drew; the cost per base unit is derived from it.
            var lineSubtotal = line.UnitCost.Multiply(line.Quantity, RoundingMode.HalfEven);
            purchase = new PurchaseLine(line.ProductUid, toBase, WrittenLineTotals.DerivedUnitCost(lineSubtotal, toBase), Money.Zero(currency), LineTotalAsWritten: lineSubtotal);
        }
        return null;
    }
}
