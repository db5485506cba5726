/*
 * Turns a finalised sale draft into an ordered list of FinalisationRow values; each value pairs an
 * SQL statement with a delegate that binds its parameters. Nothing is executed here. Build emits
 * rows in this order: the header; then for each line, its sale_line, an optional serial update and
 * its tax components; then payments; then the customer-account rows; then the journal rows. Every
 * new uid is drawn from context.Ids in that same order. Money columns suffixed _e4 and quantities
 * suffixed _e6 receive the scaled integer units of their values. BindDeviceAndTime is shared by
 * the three statements that carry the device-and-time column block.
 */
using SQLitePCL;
using TalroVia.Application.Finance;
using TalroVia.Application.Sales;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Core.Time;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Payments;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Payments;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Finalisation;

/// <summary>
/// The document rows of one finalised sale, in write order: the <c>sale</c> header, each
/// <c>sale_line</c> with its <c>sale_line_tax</c> components, the <c>payment</c> rows, and for a
/// tender on the customer's account the <c>party_ledger</c> debit and its <c>credit_invoice</c>.
/// Every child id is drawn here, so <see cref="SaleDocumentBuild.LineUids"/> follows line order.
/// </summary>
[NoEntitlementCheck("LIC-ENT-004, PC-14")]
internal static class SaleDocumentRows
{
    // sale.status of a finalised sale; every report reads status = 0 as sold.
    private const int Finalised = 0;

    /// <summary>
    /// costs, warrantyCopies and unitFacts are keyed by the zero-based line index, productUnits by
    /// product uid, and mrps is positional. A missing key, or an mrps list shorter than the lines,
    /// gives null for that line rather than an error.
    /// </summary>
    internal static SaleDocumentBuild Build(
        SaleDraft draft,
        SaleWriteContext context,
        Guid seriesUid,
        long number,
        string businessNumber,
        IReadOnlyDictionary<int, LineCost> costs,
        IReadOnlyDictionary<Guid, Unit> productUnits,
        IReadOnlyDictionary<int, string> warrantyCopies,
        IReadOnlyDictionary<int, string> unitFacts,
        IReadOnlyList<Money?> mrps)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(context);
        var deviceOrdinal = context.Stamp.DeviceOrdinal;
        // The header is the first row, so the child rows, which all carry context.DocumentUid as
        // their sale uid, come after the sale they belong to.
        var rows = new List<FinalisationRow> { Header(draft, context, seriesUid, number, businessNumber) };
        var lineUids = new List<Guid>(draft.Lines.Count);
        for (var index = 0; index < draft.Lines.Count; index++)
        {
            // The line uid is drawn before the line's own rows, because the serial update and the
            // tax rows reference it. lineUids[i] is always the uid of draft.Lines[i].
            var lineUid = context.Ids.NewId();
            lineUids.Add(lineUid);
            var line = draft.Lines[index];
            rows.Add(Line(
                draft, context, lineUid, index, line,
                costs.TryGetValue(index, out var cost) ? cost : null,
                productUnits.TryGetValue(line.Input.ProductUid, out var unit) ? unit : null,
                warrantyCopies.TryGetValue(index, out var warranty) ? warranty : null,
                unitFacts.TryGetValue(index, out var facts) ? facts : null,
                index < mrps.Count ? mrps[index] : null));
            // A line that names a unit marks it sold by this line, as a sale from another till does.
            if (line.Input.SerialUid is { } unitUid)
                rows.Add(new("UPDATE serial SET state = ?2, sold_sale_line_uid = ?3 WHERE uid = ?1;", statement =>
                {
                    // Parameters are bound by number, so ?1 is the serial's uid in the WHERE
                    // clause even though it appears last in the SQL.
                    SecurityRowStamp.BindUid(statement, 1, unitUid);
                    raw.sqlite3_bind_int(statement, 2, (int)TalroVia.Domain.Inventory.SerialState.Sold);
                    SecurityRowStamp.BindUid(statement, 3, lineUid);
                }));
            // One tax row is written per component rate. When the calculated ComponentTax list is
            // shorter than the rates, the missing amounts are zero in the draft currency; for
            // example, two rates and one computed amount give a second row with amount 0.
            var rates = line.Input.TaxComponentRates;
            for (var component = 0; component < rates.Count; component++)
            {
                var amount = component < line.Calculated.ComponentTax.Count
                    ? line.Calculated.ComponentTax[component]
                    : Money.Zero(draft.Currency);
                // Every component row of a line uses the line's net as its base; only the rate,
                // amount and ordinal differ between them.
                rows.Add(TaxRow(context.Ids.NewId(), lineUid, component, rates[component], line.Calculated.Net, amount));
            }
        }

        // Payments follow all lines, so their ids are drawn after every line and tax id.
        rows.AddRange(PaymentRows.For(context.DocumentUid, draft.Payment.Lines, context.Ids, deviceOrdinal));
        // Account rows are added before the journal rows, which fixes the order of their ids too.
        AddAccountRows(draft, context, businessNumber, rows);
        AddLedgerRows(draft, context, rows);
        return new SaleDocumentBuild(rows, lineUids);
    }

    /// <summary>Binds device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks and
    /// time_confidence from <paramref name="firstIndex"/> on.</summary>
    internal static void BindDeviceAndTime(
        sqlite3_stmt statement, int firstIndex, int deviceOrdinal, DocumentTimestamps timestamps)
    {
        // Fills six consecutive parameters from firstIndex. Every caller's column list must place
        // device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks and
        // time_confidence in that order. The header uses 27–32, party_ledger 12–17 and
        // credit_invoice 8–13.
        raw.sqlite3_bind_int(statement, firstIndex, deviceOrdinal);
        raw.sqlite3_bind_int64(statement, firstIndex + 1, SecurityRowStamp.ToMicroseconds(timestamps.OccurredAtUtc));
        raw.sqlite3_bind_int64(statement, firstIndex + 2, SecurityRowStamp.ToMicroseconds(timestamps.SystemClockUtc));
        // The boot session identifier is stored as a 16-byte blob.
        var session = new byte[16];
        timestamps.Monotonic.Session.WriteBytes(session);
        raw.sqlite3_bind_blob(statement, firstIndex + 3, session);
        // A TimeSpan tick is 100 ns, so dividing by 10 stores whole microseconds, truncated; for
        // example, 25 ticks become 2.
        raw.sqlite3_bind_int64(statement, firstIndex + 4, timestamps.Monotonic.Elapsed.Ticks / 10L);
        raw.sqlite3_bind_int(statement, firstIndex + 5, (int)timestamps.Confidence);
    }

    private static FinalisationRow Header(
        SaleDraft draft, SaleWriteContext context, Guid seriesUid, long number, string businessNumber)
    {
        var totals = draft.Totals;
        // Each discount kind is summed over the lines in scaled units, since the totals hold no
        // per-kind figures for the header.
        long itemDiscount = 0, invoiceDiscount = 0, groupDiscount = 0, promotionDiscount = 0;
        foreach (var line in draft.Lines)
        {
            // The item discount is a line's whole discount less its share of the invoice discount;
            // for example, Discount 500 with InvoiceDiscount 200 adds 300 here and 200 to
            // invoiceDiscount.
            itemDiscount += (line.Calculated.Discount - line.Calculated.InvoiceDiscount).ScaledUnits;
            invoiceDiscount += line.Calculated.InvoiceDiscount.ScaledUnits;
            groupDiscount += line.Calculated.GroupDiscount.ScaledUnits;
            promotionDiscount += line.Calculated.PromotionDiscount.ScaledUnits;
        }

        return new(
            """
            INSERT INTO sale (
              uid, operation_uid, series_uid, business_number, series_number, sale_type, register_uid,
              session_uid, location_uid, user_uid, customer_uid, customer_name, customer_tax_id,
              subtotal_e4, item_discount_e4, invoice_discount_e4, taxable_e4, tax_e4, charges_e4,
              round_off_e4, total_e4, rounding_mode, currency_precision, round_off_rule, status,
              business_day, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks,
              time_confidence, promotion_discount_e4, group_discount_e4, customer_group_uid,
              customer_group_name, group_discount_pct_e4, salesperson_uid)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19,
              ?20, ?21, ?22, ?23, ?24, ?25, ?26, ?27, ?28, ?29, ?30, ?31, ?32, ?33, ?34, ?35, ?36, ?37, ?38);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, context.DocumentUid);
                SecurityRowStamp.BindUid(statement, 2, draft.Payment.Operation.Key.Value);
                SecurityRowStamp.BindUid(statement, 3, seriesUid);
                raw.sqlite3_bind_text(statement, 4, businessNumber);
                raw.sqlite3_bind_int64(statement, 5, number);
                // Sale types follow the reports' classes: a sale with a credit-class tender is a
                // credit sale (3), any other a retail sale (1).
                raw.sqlite3_bind_int(statement, 6,
                    draft.Payment.Lines.Any(tender => tender.MethodClass == PaymentBehaviourClass.Credit) ? 3 : 1);
                // OptionalUid writes NULL for Guid.Empty, so a sale without a register, session or
                // customer stores NULL in those columns rather than an all-zero uid.
                OptionalUid(statement, 7, draft.RegisterUid);
                OptionalUid(statement, 8, draft.SessionUid);
                SecurityRowStamp.BindUid(statement, 9, draft.LocationUid);
                SecurityRowStamp.BindUid(statement, 10, context.UserUid);
                OptionalUid(statement, 11, draft.CustomerUid);
                raw.sqlite3_bind_text(statement, 12, draft.CustomerName);
                raw.sqlite3_bind_text(statement, 13, draft.CustomerTaxId);
                raw.sqlite3_bind_int64(statement, 14, totals.LineSubtotal.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 15, itemDiscount);
                raw.sqlite3_bind_int64(statement, 16, invoiceDiscount);
                // taxable_e4 is LineSubtotal plus Totals.Discounts; AddLedgerRows posts the same
                // discounts figure negated.
                raw.sqlite3_bind_int64(statement, 17, (totals.LineSubtotal + totals.Discounts).ScaledUnits);
                raw.sqlite3_bind_int64(statement, 18, totals.Taxes.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 19, totals.Charges.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 20, totals.RoundOff.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 21, totals.Total.ScaledUnits);
                raw.sqlite3_bind_int(statement, 22, (int)totals.Mode);
                raw.sqlite3_bind_int(statement, 23, totals.DecimalPlaces);
                raw.sqlite3_bind_int(statement, 24, (int)draft.RoundOff.Step);
                raw.sqlite3_bind_int(statement, 25, Finalised);
                raw.sqlite3_bind_int(statement, 26, context.BusinessDay.DayNumber);
                // Columns 27–32 are filled by BindDeviceAndTime, which is why the explicit
                // bindings resume at 33.
                BindDeviceAndTime(statement, 27, context.Stamp.DeviceOrdinal, context.Timestamps);
                raw.sqlite3_bind_int64(statement, 33, promotionDiscount);
                raw.sqlite3_bind_int64(statement, 34, groupDiscount);
                OptionalUid(statement, 35, draft.CustomerGroup.GroupUid);
                raw.sqlite3_bind_text(statement, 36, draft.CustomerGroup.GroupName);
                raw.sqlite3_bind_int64(statement, 37, draft.CustomerGroup.ScaledPercentage);
                // A sale without a salesperson falls back to Guid.Empty, which OptionalUid turns
                // into NULL.
                OptionalUid(statement, 38, draft.Salesperson?.StaffUid ?? Guid.Empty);
            });
    }

    /// <summary>
    /// Binds 40 parameters. The last four columns (category and brand uid and name) are filled by
    /// subqueries on the product ?4 inside the same INSERT, so they copy the product row as it
    /// stands when the statement runs. A product with no category or brand gets a NULL uid and an
    /// empty name through the LEFT JOIN and coalesce.
    /// </summary>
    private static FinalisationRow Line(
        SaleDraft draft, SaleWriteContext context, Guid lineUid, int index, SaleDraftLine line,
        LineCost? cost, Unit? productUnit, string? warrantyJson, string? unitFacts, Money? mrp)
    {
        var input = line.Input;
        var calculated = line.Calculated;
        var promotion = input.Promotion;
        return new(
            """
            INSERT INTO sale_line (
              uid, sale_uid, line_no, product_uid, batch_uid, serial_uid, product_name, product_sku,
              unit_name, unit_precision, qty_e6, entered_qty_e6, entered_unit, unit_price_e4,
              price_source, discount_e4, net_e4, tax_e4, gross_e4, unit_cost_e4, cost_basis,
              device_ordinal, invoice_discount_e4, serial_no, imei2, unit_factor, unit_facts_json,
              mrp_saving_e4, batch_no, warranty_months, warranty_json, group_discount_e4,
              group_price_source, promotion_uid, promotion_discount_e4, promotion_name, promotion_kind,
              promotion_value_e4, promotion_ends_day, mrp_e4,
              category_uid, category_name, brand_uid, brand_name)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19,
              ?20, ?21, ?22, ?23, ?24, ?25, ?26, ?27, ?28, ?29, ?30, ?31, ?32, ?33, ?34, ?35, ?36, ?37,
              ?38, ?39, ?40,
              (SELECT category_uid FROM product WHERE uid = ?4),
              (SELECT coalesce(c.name, '') FROM product p LEFT JOIN category c ON c.uid = p.category_uid WHERE p.uid = ?4),
              (SELECT brand_uid FROM product WHERE uid = ?4),
              (SELECT coalesce(b.name, '') FROM product p LEFT JOIN brand b ON b.uid = p.brand_uid WHERE p.uid = ?4));
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, lineUid);
                SecurityRowStamp.BindUid(statement, 2, context.DocumentUid);
                // Line numbers are stored one-based, from the draft's list order.
                raw.sqlite3_bind_int(statement, 3, index + 1);
                SecurityRowStamp.BindUid(statement, 4, input.ProductUid);
                CatalogRead.BindNullableUid(statement, 5, input.BatchUid);
                CatalogRead.BindNullableUid(statement, 6, input.SerialUid);
                raw.sqlite3_bind_text(statement, 7, input.ProductName);
                raw.sqlite3_bind_text(statement, 8, input.Sku);
                raw.sqlite3_bind_text(statement, 9, input.Quantity.Unit.Code);
                raw.sqlite3_bind_int(statement, 10, input.Quantity.Unit.DecimalPlaces);
                // Stored and entered quantity receive the same scaled value, and unit_name and
                // entered_unit (column 13) the same unit code.
                raw.sqlite3_bind_int64(statement, 11, input.Quantity.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 12, input.Quantity.ScaledUnits);
                raw.sqlite3_bind_text(statement, 13, input.Quantity.Unit.Code);
                raw.sqlite3_bind_int64(statement, 14, input.UnitPrice.ScaledUnits);
                raw.sqlite3_bind_int(statement, 15, (int)input.PriceSource);
                raw.sqlite3_bind_int64(statement, 16, calculated.Discount.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 17, calculated.Net.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 18, calculated.Tax.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 19, calculated.Gross.ScaledUnits);
                // A line with no entry in costs gets NULL for both cost columns, never a zero
                // cost.
                if (cost is { } applied)
                {
                    raw.sqlite3_bind_int64(statement, 20, applied.UnitCost.ScaledUnits);
                    raw.sqlite3_bind_int(statement, 21, (int)applied.Basis);
                }
                else
                {
                    raw.sqlite3_bind_null(statement, 20);
                    raw.sqlite3_bind_null(statement, 21);
                }

                raw.sqlite3_bind_int(statement, 22, context.Stamp.DeviceOrdinal);
                raw.sqlite3_bind_int64(statement, 23, calculated.InvoiceDiscount.ScaledUnits);
                raw.sqlite3_bind_text(statement, 24, input.SerialNo);
                raw.sqlite3_bind_text(statement, 25, input.Imei2);
                raw.sqlite3_bind_int64(statement, 26, input.Quantity.Unit.FactorToBase);
                OptionalText(statement, 27, unitFacts);
                // What the customer saved against the printed maximum retail price, when one applies.
                if (TalroVia.Domain.Sales.MrpSavings.LineSaving(mrp, input.Quantity,
                    calculated.GrossBeforeInvoiceDiscount ?? calculated.Gross, draft.Totals.Mode) is { } saving)
                {
                    raw.sqlite3_bind_int64(statement, 28, saving.ScaledUnits);
                }
                else
                {
                    raw.sqlite3_bind_null(statement, 28);
                }

                raw.sqlite3_bind_text(statement, 29, input.BatchNo);
                if (input.WarrantyMonths is { } months)
                {
                    raw.sqlite3_bind_int(statement, 30, months);
                }
                else
                {
                    raw.sqlite3_bind_null(statement, 30);
                }

                OptionalText(statement, 31, warrantyJson);
                raw.sqlite3_bind_int64(statement, 32, calculated.GroupDiscount.ScaledUnits);
                raw.sqlite3_bind_int(statement, 33, (int)calculated.GroupPricing);
                // A promotion whose uid is Guid.Empty counts as none. Columns 34–39 are then all
                // NULL together, so a row never holds part of a promotion.
                if (promotion is { } appliedPromotion && appliedPromotion.Uid != Guid.Empty)
                {
                    SecurityRowStamp.BindUid(statement, 34, appliedPromotion.Uid);
                    raw.sqlite3_bind_int64(statement, 35, calculated.PromotionDiscount.ScaledUnits);
                    raw.sqlite3_bind_text(statement, 36, appliedPromotion.Name);
                    raw.sqlite3_bind_int(statement, 37, (int)appliedPromotion.Kind);
                    // Column 38 holds the scaled percentage when it is non-zero and otherwise the
                    // per-unit amount's scaled units; for example, percentage 0 with an amount of
                    // 5.0000 stores 50000. The kind in column 37 is what distinguishes them.
                    raw.sqlite3_bind_int64(statement, 38, appliedPromotion.ScaledPercentage != 0
                        ? appliedPromotion.ScaledPercentage
                        : appliedPromotion.AmountPerUnit.ScaledUnits);
                    raw.sqlite3_bind_int(statement, 39, appliedPromotion.EndsOn.DayNumber);
                }
                else
                {
                    for (var column = 34; column <= 39; column++)
                    {
                        raw.sqlite3_bind_null(statement, column);
                    }
                }

                // The printed maximum retail price is stored as given, or NULL when the line has
                // none.
                if (mrp is { } printed)
                {
                    raw.sqlite3_bind_int64(statement, 40, printed.ScaledUnits);
                }
                else
                {
                    raw.sqlite3_bind_null(statement, 40);
                }
            });
    }

    /// <summary>
    /// The component code, name, authority and reporting code are written as empty text. The rate,
    /// base, amount and the zero-based ordinal carry the row's data.
    /// </summary>
    private static FinalisationRow TaxRow(
        Guid uid, Guid lineUid, int ordinal, TaxRate rate, Money taxBase, Money amount) =>
        new(
            """
            INSERT INTO sale_line_tax (
              uid, sale_line_uid, component_code, component_name, rate_e6, base_e4, amount_e4,
              authority, reporting_code, ordinal)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                SecurityRowStamp.BindUid(statement, 2, lineUid);
                raw.sqlite3_bind_text(statement, 3, string.Empty);
                raw.sqlite3_bind_text(statement, 4, string.Empty);
                raw.sqlite3_bind_int64(statement, 5, rate.ScaledRate);
                raw.sqlite3_bind_int64(statement, 6, taxBase.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 7, amount.ScaledUnits);
                raw.sqlite3_bind_text(statement, 8, string.Empty);
                raw.sqlite3_bind_text(statement, 9, string.Empty);
                raw.sqlite3_bind_int(statement, 10, ordinal);
            });

    // The sale's journal: what each tender brought into its money account, the tax and the discount, against revenue.
    private static void AddLedgerRows(SaleDraft draft, SaleWriteContext context, List<FinalisationRow> rows)
    {
        // A tender into a money account that names no account instance can't be posted (a code alone would credit
        // every account sharing it), so such a sale is left unposted.
        if (draft.Payment.Lines.Any(tender => MoneyAccountCodes.IsMoneyAccountCode(tender.AccountCode) && tender.AccountUid is null))
        {
            // Any one such tender leaves the whole sale without journal rows, not just that
            // tender.
            return;
        }

        var totals = draft.Totals;
        // Discounts are negated into the journal. Each tender becomes a leg whose account uid is
        // kept only for money-account codes; other codes post by code alone.
        var journal = SalesPostings.Sale(-totals.Discounts, totals.Taxes,
            [.. draft.Payment.Lines.Select(tender => new RefundLeg(tender.AccountCode, tender.Amount,
                MoneyAccountCodes.IsMoneyAccountCode(tender.AccountCode) ? tender.AccountUid : null))]);
        // An empty journal adds nothing, so no ledger ids are drawn.
        if (journal.Lines.Count == 0)
        {
            return;
        }

        // One new id is drawn per journal line, in journal-line order.
        rows.AddRange(LedgerRows.Described(journal, [.. journal.Lines.Select(_ => context.Ids.NewId())], SqliteCostFoldSource.SaleSourceType,
            context.DocumentUid, draft.BranchUid, context.Stamp.DeviceOrdinal, context.Timestamps.OccurredAtUtc, context.BusinessDay,
            context.Timestamps.SystemClockUtc, context.Timestamps.Monotonic, context.Timestamps.Confidence));
    }

    // What the customer leaves on account: the credit-class tenders, debited to the named
    // customer, with the invoice's due date.
    private static void AddAccountRows(
        SaleDraft draft, SaleWriteContext context, string businessNumber, List<FinalisationRow> rows)
    {
        // A sale without a customer gets no account rows, even when it has credit-class tenders.
        if (draft.CustomerUid == Guid.Empty)
        {
            return;
        }

        // owed is the sum of the credit-class tender amounts in scaled units; for example, tenders
        // of 100.0000 and 50.0000 give 1500000.
        long owed = 0;
        foreach (var tender in draft.Payment.Lines)
        {
            if (tender.MethodClass == PaymentBehaviourClass.Credit)
            {
                owed += tender.Amount.ScaledUnits;
            }
        }

        // Zero or negative owed writes neither the ledger debit nor the credit invoice.
        if (owed <= 0)
        {
            return;
        }

        var deviceOrdinal = context.Stamp.DeviceOrdinal;
        var entryUid = context.Ids.NewId();
        rows.Add(new(
            """
            INSERT INTO party_ledger (
              uid, party_kind, party_uid, entry_type, document_type, document_uid, document_number,
              description, debit_e4, credit_e4, branch_uid, user_uid, device_ordinal, occurred_at_utc,
              sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, 0, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17);
            """,
            statement =>
            {
                // credit_e4 is fixed at 0 in the SQL; the whole owed amount goes to debit_e4 in
                // ?9.
                SecurityRowStamp.BindUid(statement, 1, entryUid);
                raw.sqlite3_bind_int(statement, 2, (int)PartyKind.Customer);
                SecurityRowStamp.BindUid(statement, 3, draft.CustomerUid);
                raw.sqlite3_bind_int(statement, 4, (int)LedgerEntryType.CreditSale);
                raw.sqlite3_bind_int(statement, 5, (int)NumberedDocumentType.SalesInvoice);
                SecurityRowStamp.BindUid(statement, 6, context.DocumentUid);
                // The business number is written both as the document number and as the entry's
                // description.
                raw.sqlite3_bind_text(statement, 7, businessNumber);
                raw.sqlite3_bind_text(statement, 8, businessNumber);
                raw.sqlite3_bind_int64(statement, 9, owed);
                SecurityRowStamp.BindUid(statement, 10, draft.BranchUid);
                SecurityRowStamp.BindUid(statement, 11, context.UserUid);
                BindDeviceAndTime(statement, 12, deviceOrdinal, context.Timestamps);
            }));

        // An override due date wins. Otherwise the due date is the business day plus the
        // customer's credit period, with a negative period clamped to 0; for example, period 30
        // gives business day + 30, and period −5 gives the business day itself.
        var due = draft.CreditDueDateOverride
            ?? context.BusinessDay.AddDays(Math.Max(0, draft.CustomerCreditPeriodDays));
        rows.Add(new(
            """
            INSERT INTO credit_invoice (
              sale_uid, customer_uid, due_date, derived_from_period_days, origin, branch_uid, user_uid,
              device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, context.DocumentUid);
                SecurityRowStamp.BindUid(statement, 2, draft.CustomerUid);
                raw.sqlite3_bind_int(statement, 3, due.DayNumber);
                // The raw credit period is recorded even when the override was used or the period
                // was negative.
                raw.sqlite3_bind_int(statement, 4, draft.CustomerCreditPeriodDays);
                // Origin 1 marks a due date derived from the period; origin 2 marks an override.
                raw.sqlite3_bind_int(statement, 5, draft.CreditDueDateOverride is null ? 1 : 2);
                SecurityRowStamp.BindUid(statement, 6, draft.BranchUid);
                SecurityRowStamp.BindUid(statement, 7, context.UserUid);
                BindDeviceAndTime(statement, 8, deviceOrdinal, context.Timestamps);
            }));
    }

    /// <summary>
    /// Maps Guid.Empty to SQL NULL and binds any other uid as it is.
    /// </summary>
    private static void OptionalUid(sqlite3_stmt statement, int index, Guid uid) =>
        CatalogRead.BindNullableUid(statement, index, uid == Guid.Empty ? null : uid);

    /// <summary>
    /// Null becomes SQL NULL, while an empty string is stored as empty text, so the two stay
    /// distinguishable.
    /// </summary>
    private static void OptionalText(sqlite3_stmt statement, int index, string? text)
    {
        if (text is null)
        {
            raw.sqlite3_bind_null(statement, index);
        }
        else
        {
            raw.sqlite3_bind_text(statement, index, text);
        }
    }
}
