using System;
using System.Collections.Generic;
using System.Linq;
using SQLitePCL;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Sales;

/// <summary>The guard clauses the Sale and the Return must both refuse with,
/// separated from the persistence they sit beside.</summary>
internal static class SaleRuleChecks
{
    // A line that sells a specific device refuses when the device lacks the
    // price its kind needs before it may be sold.
    internal static void DevicesHavePrice(DatastoreConnection connection, SaleDraft draft)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(draft);

        for (var line = 0; line < draft.Lines.Count; line++)
        {
            // Only lines that name a specific device are checked.
            if (draft.Lines[line].Input.SerialUid is not { } unit)
            {
                continue;
            }

            var rows = CatalogRead.Many(connection,
                "SELECT COALESCE(supplier.customer_seller, 0), serial.selling_price_e4, product.retail_price_e4\n" +
                "FROM serial\n" +
                "JOIN product ON product.uid = serial.product_uid\n" +
                "LEFT JOIN supplier ON supplier.uid = serial.supplier_uid\n" +
                "WHERE serial.uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, unit),
                statement => (raw.sqlite3_column_int(statement, 0) == 1,
                              raw.sqlite3_column_type(statement, 1) != raw.SQLITE_NULL
                                  ? raw.sqlite3_column_int64(statement, 1) : (long?)null,
                              raw.sqlite3_column_type(statement, 2) != raw.SQLITE_NULL
                                  ? raw.sqlite3_column_int64(statement, 2) : (long?)null));
            // A unit with no serial row is not refused here.
            if (rows.Count == 0)
            {
                continue;
            }

            var (customerItem, selling, retail) = rows[0];
            var sellingPrice = selling is not null
                ? Money.FromScaledUnits(selling.Value, draft.Currency) : (Money?)null;
            var retailPrice = retail is not null
                ? Money.FromScaledUnits(retail.Value, draft.Currency) : (Money?)null;

            if (DeviceCompleteness.NeedsPrice(customerItem, sellingPrice, retailPrice))
            {
                throw new SaleRuleRefusedException(SaleRule.DeviceNeedsPrice, 0, line);
            }
        }
    }

    // A return against a voided sale refuses, and no source line may be
    // returned beyond what the sale sold, less what live returns took.
    internal static void ReturnAgainstSale(
        DatastoreConnection connection, ReturnDocument document, Guid replacedReturnUid)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(document);

        if (document.IsWithoutInvoice || document.SaleUid == Guid.Empty)
        {
            return;
        }

        // Any void record at all closes the sale to returns.
        if (Exists(connection, "SELECT 1 FROM void_record WHERE sale_uid = ?1 LIMIT 1;", document.SaleUid))
        {
            throw new SaleRuleRefusedException(SaleRule.SaleIsVoided, 0, -1);
        }

        var alreadyInsideThis = new Dictionary<Guid, long>();
        for (var line = 0; line < document.Lines.Count; line++)
        {
            var candidate = document.Lines[line];
            // Lines without a source sale line, and source lines no longer stored, are not held to
            // a sold quantity.
            if (candidate.SaleLineUid == Guid.Empty)
            {
                continue;
            }

            // The sold total is the row the sale stored, not the cart's
            // claim about it.
            var sold = CatalogRead.Many(connection,
                "SELECT qty_e6 FROM sale_line WHERE uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, candidate.SaleLineUid),
                statement => raw.sqlite3_column_int64(statement, 0));
            if (sold.Count == 0)
            {
                continue;
            }

            long alreadyReturned = 0;
            foreach (var scaled in CatalogRead.Many(connection,
                "SELECT return_line.qty_e6\n" +
                "  FROM return_line\n" +
                " WHERE return_line.sale_line_uid = ?1\n" +
                "   AND return_line.return_uid <> ?2\n" +
                "   AND " + ReturnStanding.Live("return_line.return_uid") + ";",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, candidate.SaleLineUid);
                    // Binding the replaced return's uid excludes its old rows. When nothing is
                    // replaced, the caller's value decides which rows drop out.
                    SecurityRowStamp.BindUid(statement, 2, replacedReturnUid);
                },
                statement => raw.sqlite3_column_int64(statement, 0)))
            {
                alreadyReturned += scaled;
            }

            // An edit may return less against one line than it returned
            // before: the rows it replaces are not standing.
            var alreadyInsideThisDocument = alreadyInsideThis.GetValueOrDefault(candidate.SaleLineUid);
            // Worked example: a line sold 10 units. Live returns other than the one being replaced
            // took 3, and an earlier line of this same document already returns 4. That leaves 3,
            // so a fourth unit refuses. The stored rows of the replaced return are excluded, so
            // they never count twice.
            var alreadyCounted = sold[0] - alreadyReturned - alreadyInsideThisDocument;

            if (candidate.Quantity.ScaledUnits > alreadyCounted)
            {
                throw new SaleRuleRefusedException(
                    SaleRule.ReturnExceedsRemaining, Math.Max(0, alreadyCounted), line);
            }

            // The running total per sale line lets two lines of one return share the remaining
            // quantity rather than each seeing the full amount.
            alreadyInsideThis[candidate.SaleLineUid] = alreadyInsideThisDocument + candidate.Quantity.ScaledUnits;
        }
    }

    // The two sale facts a void restates, and nothing else.
    internal static void VoidOfSale(DatastoreConnection connection, Guid saleUid)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // A second void of the same sale refuses before any return check runs.
        if (Exists(connection, "SELECT 1 FROM void_record WHERE sale_uid = ?1 LIMIT 1;", saleUid))
        {
            throw new SaleRuleRefusedException(SaleRule.SaleAlreadyVoided, 0, -1);
        }

        // Voiding beneath a live return would destroy the record of goods
        // already handed over; reverse the return first.
        if (Exists(connection,
            "SELECT 1 FROM return_document WHERE sale_uid = ?1 AND " +
                ReturnStanding.Live("return_document.uid") + " LIMIT 1;", saleUid))
        {
            throw new SaleRuleRefusedException(SaleRule.SaleHasReturns, 0, -1);
        }
    }

    // Credit on account needs a customer to owe it.
    internal static void CreditNeedsCustomer(SaleDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);

        if (draft.CustomerUid != Guid.Empty)
        {
            return;
        }

        foreach (var line in draft.Payment.Lines)
        {
            // Only a positive credit-on-account amount needs a customer. Zero-amount credit lines
            // pass.
            if (line.MethodClass == TalroVia.Domain.Payments.PaymentBehaviourClass.CreditOnAccount &&
                line.Amount.ScaledUnits > 0)
            {
                throw new SaleRuleRefusedException(SaleRule.CreditNeedsCustomer, 0, -1);
            }
        }
    }

    // The customer's standing, the new credit the sale would settle, and the
    // policy terms, asked together.
    internal static void CreditLimit(
        DatastoreConnection connection, SaleDraft draft, FinalisationCreditRule rule)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(draft);

        if (draft.CustomerUid == Guid.Empty)
        {
            return;
        }

        long newCredit = 0L;
        foreach (var line in draft.Payment.Lines)
        {
            if (line.MethodClass == TalroVia.Domain.Payments.PaymentBehaviourClass.CreditOnAccount)
            {
                newCredit += line.Amount.ScaledUnits;
            }
        }

        // No new credit, or a credit approval on the draft, needs no limit
        // check.
        if (newCredit <= 0 || draft.CreditApproval is not null)
        {
            return;
        }

        long currentBalance = 0L;
        foreach (var balance in CatalogRead.Many(connection,
            "SELECT coalesce(sum(debit_e4), 0) - coalesce(sum(credit_e4), 0) " +
            "FROM party_ledger WHERE party_uid = ?1 AND party_kind = 0;",
            statement => SecurityRowStamp.BindUid(statement, 1, draft.CustomerUid),
            statement => raw.sqlite3_column_int64(statement, 0)))
        {
            currentBalance = balance;
        }

        // A correction's replacement pays the sale's own charge under a new
        // number: the net amendment is what reaches the account.
        if (draft.Correction is { } correction &&
            correction.Context.CustomerUid == draft.CustomerUid)
        {
            long chargedAsFee = 0L;
            foreach (var scaled in CatalogRead.Many(connection,
                "SELECT coalesce(sum(amount_e4), 0) FROM payment WHERE sale_uid = ?1 AND method_class = 3;",
                statement => SecurityRowStamp.BindUid(statement, 1, correction.Void.SaleUid),
                statement => raw.sqlite3_column_int64(statement, 0)))
            {
                chargedAsFee = scaled;
            }

            // This subtracts at most what the replaced sale actually charged under method class 3.
            // A correction context claiming more khata credit than was charged cannot lower the
            // balance further.
            currentBalance -= Math.Min(correction.Context.KhataCredit.ScaledUnits, chargedAsFee);
        }

        // An exchange's return settled to the same customer's khata lowers
        // the balance the same way.
        if (draft.Exchange is { Document.CustomerUid: var returnedTo } settlement &&
            returnedTo == draft.CustomerUid)
        {
            // The khata settlement of the exchange's return is subtracted only when that return
            // belongs to the same customer as this sale.
            currentBalance -= settlement.Document.SettledToKhata.ScaledUnits;
        }

        // A negative balance (the customer is in credit) is floored at zero, so it never adds
        // headroom to the limit check.
        var customer = Money.FromScaledUnits(Math.Max(0, currentBalance), draft.Currency);
        var added = Money.FromScaledUnits(newCredit, draft.Currency);

        var verdict = CreditCheck.Evaluate(
            rule.Terms, customer, Money.Zero(draft.Currency), added, rule.BusinessDefault);

        if (!verdict.Permits)
        {
            throw new SaleRuleRefusedException(
                verdict.Decision == CreditDecision.ManuallyBlocked ? SaleRule.CreditBlocked : SaleRule.CreditLimit,
                verdict.Shortfall.ScaledUnits, -1);
        }
    }

    // Under the blocking policy, the sale's own outflow may not exceed the
    // maintained position plus what the same sale brings in.
    internal static void NegativeStockBlocked(
        DatastoreConnection connection,
        SaleDraft draft,
        PreparedStockMovements prepared,
        NegativeStockPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(prepared);

        if (policy != NegativeStockPolicy.Blocked)
        {
            return;
        }

        var sold = new Dictionary<(Guid Product, Guid Location), long>();
        var added = new Dictionary<(Guid Product, Guid Location), long>();

        foreach (var (request, stocked) in prepared.Movements)
        {
            // Movements without a stocked position take no part in the check.
            if (stocked is null || stocked.Value.Type is ProductType.NonStocked or ProductType.Service)
            {
                continue;
            }

            var key = (request.ProductUid, request.LocationUid);
            var scaled = request.Quantity.ToBase().ScaledUnits;

            // Only the sale's own outflow counts against the pool it would
            // empty; other outflows cost the sale nothing specific.
            if (request.Direction == MovementDirection.Decrease && request.Reason == MovementReason.Sale)
            {
                sold[key] = sold.GetValueOrDefault(key) + scaled;
            }
            else if (request.Direction == MovementDirection.Increase)
            {
                added[key] = added.GetValueOrDefault(key) + scaled;
            }
        }

        foreach (var ((product, location), soldScaled) in sold)
        {
            // A missing stock_position row counts as zero held.
            long held = 0;
            foreach (var total in CatalogRead.Many(connection,
                "SELECT total_qty_e6 FROM stock_position WHERE product_uid = ?1 AND location_uid = ?2;",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, product);
                    SecurityRowStamp.BindUid(statement, 2, location);
                },
                statement => raw.sqlite3_column_int64(statement, 0)))
            {
                held = total;
            }

            // Worked example: 5 held, plus 2 coming in from the draft, gives 7 available. Selling
            // 8 refuses and reports 7. A negative figure is reported as 0.
            var after = held + added.GetValueOrDefault((product, location));
            if (soldScaled > after)
            {
                var line = -1;
                // The refusal points at the first draft line for the product, even when the
                // shortfall is at a location another line uses. If no line matches, -1 is
                // reported.
                for (var candidate = 0; candidate < draft.Lines.Count; candidate++)
                {
                    if (draft.Lines[candidate].Input.ProductUid == product)
                    {
                        line = candidate;
                        break;
                    }
                }

                throw new SaleRuleRefusedException(
                    SaleRule.NegativeStock, Math.Max(0, after), line);
            }
        }
    }

    // Parents direct no sales: stock held by variants is not saleable
    // stock. The refusal is independent of the negative-stock policy and
    // names the parent product where it can be read.
    internal static void FamilyHoldsNoStock(
        DatastoreConnection connection, SaleDraft draft)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(draft);

        var seen = new HashSet<Guid>();
        for (var line = 0; line < draft.Lines.Count; line++)
        {
            var product = draft.Lines[line].Input.ProductUid;
            // Each product is checked once, however many lines carry it.
            if (product == Guid.Empty || !seen.Add(product))
            {
                continue;
            }

            if (!SqliteParentStockHeld.BlocksSaleOn(connection, product))
            {
                continue;
            }

            var names = CatalogRead.Many(connection,
                "SELECT name FROM product WHERE uid = COALESCE((SELECT parent_uid FROM product WHERE uid = ?1), ?1);",
                statement => SecurityRowStamp.BindUid(statement, 1, product),
                statement => raw.sqlite3_column_text(statement, 0).utf8_to_string());

            throw new SaleRuleRefusedException(
                SaleRule.FamilyHoldsStock, 0, line,
                names.Count > 0 ? names[0] : draft.Lines[line].Input.ProductName);
        }
    }

    // A draft price must be real: a zero unit price refuses. Device lines
    // and the Other item are exempt, and so is a correction.
    internal static void PricesAreNotZero(SaleDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // A correction's replacement may carry zero prices.
        if (draft.Correction is not null)
        {
            return;
        }

        for (var line = 0; line < draft.Lines.Count; line++)
        {
            var input = draft.Lines[line].Input;

            if (input.SerialUid is not null || OtherItems.Is(input.ProductUid))
            {
                continue;
            }

            if (input.UnitPrice.IsZero)
            {
                throw new SaleRuleRefusedException(SaleRule.PriceIsZero, 0, line, input.ProductName);
            }
        }
    }

    // Availability is a checkout question, not a catalogue fact: asked
    // again at finalisation, so a product disabled after the cart priced
    // its lines is refused.
    internal static void ProductsAreAvailable(SaleDraft draft, IProductAvailability? availability)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // With no availability service supplied, every product counts as available.
        if (availability is null || draft.Correction is not null)
        {
            return;
        }

        for (var line = 0; line < draft.Lines.Count; line++)
        {
            var input = draft.Lines[line].Input;
            if (input.ProductUid == Guid.Empty || OtherItems.Is(input.ProductUid))
            {
                continue;
            }

            if (!availability.IsAvailable(input.ProductUid))
            {
                throw new SaleRuleRefusedException(SaleRule.ProductUnavailable, 0, line, input.ProductName);
            }
        }
    }

    // The manual-price policy, independent of the drawer: whether a typed
    // price is allowed is a product fact.
    internal static void TypedPricesAreAllowed(DatastoreConnection connection, SaleDraft draft)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(draft);

        for (var line = 0; line < draft.Lines.Count; line++)
        {
            var input = draft.Lines[line].Input;
            if (input.PriceSource != PriceSource.Typed || OtherItems.Is(input.ProductUid))
            {
                continue;
            }

            var rows = CatalogRead.Many(connection,
                "SELECT price_change_allowed FROM product WHERE uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, input.ProductUid),
                statement => raw.sqlite3_column_int(statement, 0) != 0);

            // A product that is not found does not refuse a typed price.
            if (rows.Count > 0 && !rows[0])
            {
                throw new SaleRuleRefusedException(SaleRule.PriceChangeNotAllowed, 0, line, input.ProductName);
            }
        }
    }

    // A lot-tracked or expiry-tracked product sells no nameless lot: a
    // checkout path that named none must not book the movement beneath a
    // batch no seller chose. Correction replacements are exempt.
    internal static void LotsAreNamed(DatastoreConnection connection, SaleDraft draft)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(draft);

        if (draft.Correction is not null)
        {
            return;
        }

        var trackingFlags = new Dictionary<Guid, bool>();
        for (var line = 0; line < draft.Lines.Count; line++)
        {
            var input = draft.Lines[line].Input;
            // A line naming a batch or a device already identifies its lot.
            if (input.BatchUid is not null || input.SerialUid is not null ||
                OtherItems.Is(input.ProductUid))
            {
                continue;
            }

            // The tracking flag is cached per product, so repeated lines cost one query.
            if (!trackingFlags.TryGetValue(input.ProductUid, out var tracked))
            {
                tracked = Exists(connection,
                    "SELECT 1 FROM product WHERE uid = ?1 AND (batch_tracked = 1 OR expiry_tracked = 1);",
                    input.ProductUid);
                trackingFlags[input.ProductUid] = tracked;
            }

            if (tracked)
            {
                throw new SaleRuleRefusedException(SaleRule.LotNotNamed, 0, line, input.ProductName);
            }
        }
    }

    // The legal ceiling on a sales line: the named batch's MRP, else the
    // product's standard MRP; a tracked product sold without a named lot is
    // also held to the lowest MRP still on hand at the sale's location.
    // The ceiling is turned into the line's unit before it is compared.
    // Returns the ceiling per line (null wherever no MRP applies).
    internal static IReadOnlyList<Money?> WithinMrp(
        DatastoreConnection connection,
        SaleDraft draft,
        IReadOnlyDictionary<Guid, Unit> productUnits)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(productUnits);

        var ceilings = new Money?[draft.Lines.Count];

        var mode = draft.Totals.Mode;

        for (var line = 0; line < draft.Lines.Count; line++)
        {
            var input = draft.Lines[line].Input;
            if (OtherItems.Is(input.ProductUid))
            {
                continue;
            }

            var batch = input.BatchUid;
            var maxMrpRows = CatalogRead.Many(connection,
                "SELECT product.mrp_e4,\n" +
                "       batch.mrp_e4,\n" +
                "       (SELECT MIN(held.mrp_e4)\n" +
                "          FROM batch AS held\n" +
                "          JOIN batch_position ON batch_position.batch_uid = held.uid\n" +
                "         WHERE held.product_uid = product.uid\n" +
                "           AND batch_position.location_uid = ?3\n" +
                "           AND batch_position.qty_e6 > 0\n" +
                "           AND held.mrp_e4 > 0),\n" +
                "       (product.batch_tracked = 1 OR product.expiry_tracked = 1)\n" +
                "FROM product\n" +
                "LEFT JOIN batch ON batch.uid = ?2\n" +
                "WHERE product.uid = ?1;",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, input.ProductUid);
                    CatalogRead.BindNullableUid(statement, 2, batch);
                    SecurityRowStamp.BindUid(statement, 3, draft.LocationUid);
                },
                statement => (raw.sqlite3_column_type(statement, 0) != raw.SQLITE_NULL
                                  ? raw.sqlite3_column_int64(statement, 0) : (long?)null,
                              raw.sqlite3_column_type(statement, 1) != raw.SQLITE_NULL
                                  ? raw.sqlite3_column_int64(statement, 1) : (long?)null,
                              raw.sqlite3_column_type(statement, 2) != raw.SQLITE_NULL
                                  ? raw.sqlite3_column_int64(statement, 2) : (long?)null,
                              raw.sqlite3_column_int(statement, 3) != 0));
            if (maxMrpRows.Count == 0)
            {
                continue;
            }

            var (productMrpScaled, batchMrpScaled, heldMrpScaled, tracked) = maxMrpRows[0];
            var productMrp = productMrpScaled is { } productScaled
                ? Money.FromScaledUnits(productScaled, draft.Currency)
                : (Money?)null;
            var batchMrp = batchMrpScaled is { } batchScaled
                ? Money.FromScaledUnits(batchScaled, draft.Currency)
                : (Money?)null;
            var heldMrp = heldMrpScaled is { } heldScaled
                ? Money.FromScaledUnits(heldScaled, draft.Currency)
                : (Money?)null;

            // The batch MRP wins when it is positive. A zero or missing batch MRP falls back to
            // the product MRP.
            Money? maxMrp = MrpCeiling.Positive(batchMrp) ?? MrpCeiling.Positive(productMrp);

            // A tracked product sold without a named lot: the lowest MRP on
            // any lot still held at the location binds when it is lower.
            if (batch is null && tracked && MrpCeiling.Positive(heldMrp) is { } held)
            {
                // The lower of the standing ceiling and the lowest MRP held at the location binds.
                // With no standing ceiling, the held MRP alone binds.
                maxMrp = maxMrp is { } current && current.ScaledUnits <= held.ScaledUnits ? current : held;
            }

            if (maxMrp is null)
            {
                continue;
            }

            try
            {
                var ceiling = maxMrp.Value;

                // A line sold in a different unit than the product's is
                // ceilinged at the conversion ratio between the two.
                if (productUnits.TryGetValue(input.ProductUid, out var productUnit) &&
                    !string.Equals(input.Quantity.Unit.Code, productUnit.Code, StringComparison.Ordinal))
                {
                    // Worked example: the product unit has factor 1 and the line unit (a box) has
                    // factor 12. A product MRP of 10.0000 then gives a ceiling of 120.0000,
                    // rounded by the draft's rounding mode.
                    ceiling = maxMrp.Value.Multiply(
                        (decimal)input.Quantity.Unit.FactorToBase / productUnit.FactorToBase,
                        mode);
                }

                if (MrpCeiling.Exceeds(input, ceiling, draft.Currency, mode))
                {
                    throw new SaleRuleRefusedException(
                        SaleRule.AboveMrp, ceiling.ScaledUnits, line, input.ProductName);
                }

                // Lines that are skipped keep a null ceiling. AtOrAboveMinimum reads this list by
                // line index.
                ceilings[line] = ceiling;
            }
            catch (Exception exception)
                when (exception is OverflowException or CartCalculationException)
            {
                // The ceiling arithmetic must fail closed and name its rule.
                throw new SaleRuleRefusedException(
                    SaleRule.AboveMrp, 0, line, input.ProductName);
            }
        }

        return ceilings;
    }

    // The sale-time minimum-selling-price floor: a device line's own
    // minimum, else the product's standing minimum scaled to the line's
    // unit. A floor above the line's MRP ceiling yields to the ceiling, and
    // the line's gross is then what is held to it. A line below its floor
    // passes only with an approver who holds the permission, or as an
    // unchanged repeat of a line of the sale a correction replaces.
    // Returns the below-minimum lines the approval covers.
    internal static IReadOnlyList<BelowMinimumLine> AtOrAboveMinimum(
        DatastoreConnection connection,
        SaleDraft draft,
        IReadOnlyDictionary<Guid, Unit> productUnits,
        IReadOnlyList<Money?> lineMrps)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(productUnits);
        ArgumentNullException.ThrowIfNull(lineMrps);

        var approved = new List<BelowMinimumLine>();

        var productFloors = new Dictionary<Guid, Money?>();

        var grantAuthorityCache = new Dictionary<Guid, bool>();
        var mrpRoundingMode = draft.Totals.Mode;

        List<ReplacedLine>? replaced = null;

        for (var line = 0; line < draft.Lines.Count; line++)
        {
            var presentedLine = draft.Lines[line];
            var input = presentedLine.Input;
            if (OtherItems.Is(input.ProductUid) || input.ProductUid == Guid.Empty)
            {
                continue;
            }

            if (!productFloors.TryGetValue(input.ProductUid, out var productSp))
            {
                productSp = ReadProductMinimum(connection, input.ProductUid, draft.Currency);
                productFloors[input.ProductUid] = productSp;
            }

            Money? devicePrice = null;
            if (input.SerialUid is { } device)
            {
                ReadDeviceMinimum(connection, device, draft.Currency, ref devicePrice);
            }

            // The multiplication's failure modes fail the gate closed.
            try
            {
                // A positive device minimum replaces the product minimum entirely, and it is not
                // scaled to the line's unit.
                var minimum = devicePrice ?? ScaledToLineUnit(
                    productSp, input, productUnits, mrpRoundingMode);
                if (minimum is not { } unitMinimum)
                {
                    continue;
                }

                var priceFloor = PriceFloor.For(unitMinimum, input.Quantity, mrpRoundingMode);
                var finalFigure = PriceFloor.FinalFigure(input, presentedLine.Calculated);
                var floorLine = priceFloor.Line ?? Money.Zero(draft.Currency);
                var comparedFigure = finalFigure;

                if (line < lineMrps.Count && lineMrps[line] is { } lineMrp)
                {
                    var ceiling = MrpCeiling.AmountAtMrp(lineMrp, input.Quantity, mrpRoundingMode);
                    // A floor the MRP forbids reaching is capped at the amount at MRP. The
                    // comparison then uses the line's gross, so a line priced at the ceiling
                    // passes.
                    if (floorLine > ceiling)
                    {
                        floorLine = ceiling;
                        comparedFigure = presentedLine.Calculated.Gross;
                    }
                }

                if (comparedFigure >= floorLine)
                {
                    continue;
                }

                // An approval covers the line only while the final figure is still at or above the
                // figure that was approved. Lowering the price after approval voids it.
                if (input.BelowMinimumApproverUid is { } approver &&
                    input.BelowMinimumApprovedLineFigure is { } approvedFigure &&
                    finalFigure >= approvedFigure &&
                    MayAuthoriseBelowMinimum(connection, approver, grantAuthorityCache))
                {
                    approved.Add(new BelowMinimumLine(
                        line, unitMinimum, floorLine, finalFigure, approver));
                    continue;
                }

                if (draft.Correction is { } correction)
                {
                    // The replaced sale's lines are read lazily, once per check, and each one can
                    // excuse at most one presented line.
                    replaced ??= ReadReplacedLines(connection, correction.Void.SaleUid);
                    if (ConsumeUnchanged(replaced, input, finalFigure))
                    {
                        continue;
                    }
                }

                throw new SaleRuleRefusedException(
                    SaleRule.BelowMinimumPrice, floorLine.ScaledUnits, line, input.ProductName);
            }
            catch (Exception exception) when (exception is OverflowException or CartCalculationException)
            {
                throw new SaleRuleRefusedException(
                    SaleRule.BelowMinimumPrice, 0, line, input.ProductName);
            }
        }

        return approved;
    }

    // Whether the approver is an active user with app access whose
    // non-archived role grants the below-minimum permission.
    private static bool MayAuthoriseBelowMinimum(
        DatastoreConnection connection, Guid approverUid,
        Dictionary<Guid, bool> cache)
    {
        if (cache.TryGetValue(approverUid, out var cached))
        {
            return cached;
        }

        var any = CatalogRead.Many(connection,
            "SELECT 1\n" +
            "FROM app_user\n" +
            "JOIN user_role ON user_role.user_uid = app_user.uid\n" +
            "JOIN role ON role.uid = user_role.role_uid AND role.is_archived = 0\n" +
            "JOIN role_permission ON role_permission.role_uid = role.uid\n" +
            "WHERE app_user.uid = ?1\n" +
            "  AND app_user.status = 1\n" +
            "  AND app_user.has_app_access = 1\n" +
            "  AND role_permission.permission = ?2;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, approverUid);
                raw.sqlite3_bind_text(statement, 2, Permissions.ApproveBelowMinimumPrice.Name);
            },
            _ => true).Count > 0;
        // Results are cached per approver, so several below-minimum lines cost one permission
        // query.
        cache[approverUid] = any;
        return any;
    }

    // The product's standing minimum; a missing or non-positive value
    // grants no floor.
    private static Money? ReadProductMinimum(DatastoreConnection connection, Guid productUid, Currency currency)
    {
        var rows = CatalogRead.Many(connection,
            "SELECT min_selling_price_e4 FROM product WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, productUid),
            statement => raw.sqlite3_column_type(statement, 0) != raw.SQLITE_NULL
                ? raw.sqlite3_column_int64(statement, 0) : (long?)null);

        return rows.Count > 0 && rows[0] is { } units && units > 0
            ? Money.FromScaledUnits(units, currency)
            : null;
    }

    // A per-unit floor scaled to the line's unit: a line unit whose factor
    // is a whole multiple of the product unit's takes the pack form, any
    // other is multiplied by the factor ratio.
    private static Money? ScaledToLineUnit(
        Money? minimum, CartLineInput input,
        IReadOnlyDictionary<Guid, Unit> productUnits, RoundingMode mode)
    {
        if (minimum is not { } unitMinimum)
        {
            return null;
        }

        if (!productUnits.TryGetValue(input.ProductUid, out var productUnit) ||
            string.Equals(input.Quantity.Unit.Code, productUnit.Code, StringComparison.Ordinal) ||
            productUnit.FactorToBase <= 0)
        {
            return unitMinimum;
        }

        var lineFactor = input.Quantity.Unit.FactorToBase;
        // Worked example: the product unit factor is 2 and the line unit factor is 5. 5 % 2 is not
        // 0, so the floor becomes minimum × 2.5. With a line factor of 6, PackPricing receives a
        // multiple of 3.
        if (lineFactor % productUnit.FactorToBase != 0)
        {
            return unitMinimum.Multiply((decimal)lineFactor / productUnit.FactorToBase, mode);
        }

        return PackPricing.MinimumFor(unitMinimum, lineFactor / productUnit.FactorToBase);
    }

    // The original sale's lines in their order, with the fields
    // ConsumeUnchanged compares.
    private static List<ReplacedLine> ReadReplacedLines(
        DatastoreConnection connection, Guid saleUid)
    {
        return CatalogRead.Many(connection,
            "SELECT product_uid, unit_name, qty_e6, unit_price_e4, net_e4, discount_e4, gross_e4\n" +
            "FROM sale_line\n" +
            "WHERE sale_uid = ?1\n" +
            "ORDER BY line_no;",
            statement => SecurityRowStamp.BindUid(statement, 1, saleUid),
            statement => new ReplacedLine(
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                raw.sqlite3_column_text(statement, 1).utf8_to_string(),
                raw.sqlite3_column_int64(statement, 2),
                raw.sqlite3_column_int64(statement, 3),
                raw.sqlite3_column_int64(statement, 4),
                raw.sqlite3_column_int64(statement, 5),
                raw.sqlite3_column_int64(statement, 6))).ToList();
    }

    // Removes the first replaced line the presented line repeats — same
    // product, unit, quantity and unit price — and consents when the
    // presented figure meets that line's total: the gross for a
    // tax-inclusive price, else net plus discount.
    private static bool ConsumeUnchanged(
        List<ReplacedLine> replaced, CartLineInput input, Money figure)
    {
        for (var position = 0; position < replaced.Count; position++)
        {
            var candidate = replaced[position];
            if (candidate.ProductUid != input.ProductUid ||
                candidate.QuantityScaled != input.Quantity.ScaledUnits ||
                candidate.UnitPriceScaled != input.UnitPrice.ScaledUnits ||
                !string.Equals(candidate.UnitName, input.Quantity.Unit.Code, StringComparison.Ordinal))
            {
                continue;
            }

            var pieceTotal = input.PriceIsTaxInclusive
                ? candidate.GrossScaled
                : candidate.NetScaled + candidate.DiscountScaled;

            // The matched line is removed even when its figure falls short, so a repeat cannot be
            // tried against the same original line twice.
            replaced.RemoveAt(position);
            return figure.ScaledUnits >= pieceTotal;
        }

        return false;
    }

    // A device's own minimum. Zero or a missing value is no device floor.
    private static void ReadDeviceMinimum(DatastoreConnection connection, Guid unit, Currency currency, ref Money? minimum)
    {
        var rows = CatalogRead.Many(connection,
            "SELECT min_price_e4 FROM serial WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, unit),
            statement => raw.sqlite3_column_type(statement, 0) != raw.SQLITE_NULL
                ? raw.sqlite3_column_int64(statement, 0) : (long?)null);

        if (rows.Count > 0 && rows[0] is { } units && units > 0)
        {
            minimum = Money.FromScaledUnits(units, currency);
        }
    }

    private static bool Exists(DatastoreConnection connection, string sql, Guid uid)
    {
        return CatalogRead.Many(connection,
            sql,
            statement => SecurityRowStamp.BindUid(statement, 1, uid),
            _ => true).Count > 0;
    }

    private readonly record struct ReplacedLine(
        Guid ProductUid,
        string UnitName,
        long QuantityScaled,
        long UnitPriceScaled,
        long NetScaled,
        long DiscountScaled,
        long GrossScaled);
}
