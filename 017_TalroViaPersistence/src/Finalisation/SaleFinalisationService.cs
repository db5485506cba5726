/*
 * Finalises a register sale in a single database commit. It validates the draft, resolves the sale
 * invoice numbering series and prepares the stock movements: any voided sale's reversal, the
 * sale's own, any exchange restock and any trade-in. It then gives FinalisationTransaction the
 * payment operation key and a callback, BuildRows, which the transaction calls with its connection
 * and the assigned number. BuildRows runs the sale rule proofs, then collects document,
 * store-credit, exchange-return, correction, trade-in, movement and commission rows and appends
 * the audit entry. A SaleRuleRefusedException thrown there, and some SQLite constraint and medium
 * errors, become refused results. One clock reading taken before the commit supplies the instant
 * and business day for every row, including the exchange return and the void.
 */
using SQLitePCL;
using System.Linq;
using TalroVia.Application.Customers;
using TalroVia.Application.Inventory;
using TalroVia.Application.Numbering;
using TalroVia.Application.Payments;
using TalroVia.Application.Sales;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Payments;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Core.Time;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Finalisation;

/// <summary>
/// The commit. It numbers, builds every row to write, and hands them, with
/// the key, to the <see cref="FinalisationTransaction"/> that opens the
/// database and lands them in one commit.
/// </summary>
/// <remarks>
/// Carries <c>[NoEntitlementCheck]</c>: a sale stays possible under an
/// expired or absent licence.
/// </remarks>
[NoEntitlementCheck("LIC-ENT-004, PC-14")]
public sealed class SaleFinalisationService : ISaleFinalisation
{
    /// <summary>
    /// Used directly only for the operation-key read in IsCompleted, which runs outside the commit;
    /// the transaction below is built over the same writer.
    /// </summary>
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Built in the constructor from the writer, the terminal's device ordinal, the oplog and the
    /// id generator; it is the only path by which this class lands rows.
    /// </summary>
    private readonly FinalisationTransaction transaction;
    private readonly INumberingSeriesStore series;
    private readonly StockLedgerWriter stock;
    private readonly IIdGenerator ids;
    private readonly BusinessDayCalendar calendar;
    /// <summary>
    /// Built in the constructor from the clock, the time confidence source and the device ordinal;
    /// one Take per sale gives the instant every row shares.
    /// </summary>
    private readonly SecurityRowStamp stamp;
    private readonly AuditTerminal terminal;
    private readonly CounterActivity counter;
    /// <summary>
    /// A factory invoked once per BuildRows; when it is null, any draft carrying an exchange is
    /// refused as RefusedExchangeUnavailable before a row is built.
    /// </summary>
    private readonly Func<ReturnDocumentService>? exchangeReturns;
    /// <summary>
    /// When null, any draft carrying a correction is refused as RefusedCorrectionUnavailable before
    /// a row is built.
    /// </summary>
    private readonly VoidDocumentService? corrections;
    /// <summary>
    /// Optional: without it negative stock falls back to Blocked, country is empty, no credit rule
    /// is looked up, the return window is not checked and no product availability source is passed.
    /// </summary>
    private readonly FinalisationRules? rules;
    /// <summary>
    /// Both the factory and its result may be null; either way a draft with trade-ins is refused as
    /// RefusedTradeInUnavailable.
    /// </summary>
    private readonly Func<ISaleTradeIns?>? tradeIns;

    // The unit facts each serial line carries, read once before
    // the rows are built.
    private static Dictionary<int, string> UnitFactsOf(DatastoreConnection connection, SaleDraft draft, string country)
    {
        var result = new Dictionary<int, string>();
        for (var index = 0; index < draft.Lines.Count; index++)
        {
            if (draft.Lines[index].Input.SerialUid is not { } unitUid)
            {
                continue;
            }

            var json = SqliteSerialStore.UnitFactsJsonWithin(connection, unitUid, country);
            if (json is not null)
            {
                result[index] = json;
            }
        }

        return result;
    }

    // Before any row is written, whether each serial this sale
    // names is the one box it claims to be. The state says the unit is on the
    // shelf; the location says <i>this</i> shelf; the product says it is this
    // product's box. A serial may appear once per sale, and a serial line
    // must sell exactly one piece.
    //
    // When this sale is a correction, a unit that is no longer on the shelf
    // may still pass if it was sold under the sale being voided.
    private static void ProveSerialsInStock(
        DatastoreConnection connection, SaleDraft draft, SaleCorrection? correction)
    {
        // Tracks serials across the whole draft, so a unit named on two lines is refused at its
        // second line's index.
        var seen = new HashSet<Guid>();
        for (var index = 0; index < draft.Lines.Count; index++)
        {
            var line = draft.Lines[index];
            var input = line.Input;
            if (input.SerialUid is not { } unitUid)
            {
                continue;
            }

            if (!seen.Add(unitUid))
            {
                throw new SaleRuleRefusedException(
                    SaleRule.SerialUnavailable, 0, index) { Subject = input.SerialNo };
            }

            // The one-piece check runs before any store read, so a serial line with quantity 2 is
            // refused as DeviceIsOnePiece even if the unit is on the shelf.
            if (!CartLineInput.IsOneDevicePiece(input.Quantity))
            {
                throw new SaleRuleRefusedException(SaleRule.DeviceIsOnePiece, 0, index)
                {
                    Subject = input.SerialNo,
                };
            }

            // A unit counts as stocked here only if a state row exists, is InStock and sits at the
            // draft's location; a unit in stock at another location fails this test.
            var state = SqliteSerialStore.StateWithin(connection, unitUid);
            var stockedHere = state is { } read
                && read.State == SerialState.InStock
                && read.LocationUid == draft.LocationUid;
            // The lookup against the voided sale runs only when the unit is not stocked here and
            // the draft is a correction, so an ordinary sale never reaches it.
            var soldUnderVoid = !stockedHere
                && correction is { } overBill
                && SqliteSerialStore.SoldUnderSaleWithin(
                    connection, unitUid, overBill.Void.SaleUid);

            if (!stockedHere && !soldUnderVoid)
            {
                throw new SaleRuleRefusedException(SaleRule.SerialUnavailable, 0, index)
                {
                    Subject = input.SerialNo,
                };
            }

            // The product check runs for stocked and sold-under-void units alike; a unit with no
            // stored product passes.
            if (SqliteSerialStore.ProductWithin(connection, unitUid) is { } stockedProduct
                && stockedProduct != input.ProductUid)
            {
                throw new SaleRuleRefusedException(
                    SaleRule.DeviceVariantMoved, 0, index) { Subject = input.SerialNo };
            }
        }
    }

    /// <summary>
    /// Only the required collaborators are null-checked; the four trailing optional ones may be
    /// null and each disables its own feature.
    /// </summary>
    public SaleFinalisationService(
        DatastoreWriter writer,
        INumberingSeriesStore series,
        StockLedgerWriter stock,
        IIdGenerator ids,
        IClock clock,
        Func<TimeConfidence> confidence,
        BusinessDayCalendar calendar,
        AuditTerminal terminal,
        OplogWriter oplog,
        CounterActivity counter,
        Func<ReturnDocumentService>? exchangeReturns = null,
        VoidDocumentService? corrections = null,
        FinalisationRules? rules = null,
        Func<ISaleTradeIns?>? tradeIns = null)
    {
        this.tradeIns = tradeIns;
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(stock);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        ArgumentNullException.ThrowIfNull(calendar);
        ArgumentNullException.ThrowIfNull(terminal);
        ArgumentNullException.ThrowIfNull(oplog);
        ArgumentNullException.ThrowIfNull(counter);

        this.writer = writer;
        this.series = series;
        this.stock = stock;
        this.ids = ids;
        this.calendar = calendar;
        this.terminal = terminal;
        this.counter = counter;
        this.exchangeReturns = exchangeReturns;
        this.corrections = corrections;
        this.rules = rules;
        // The transaction and the stamp both take the terminal's device ordinal; the clock and
        // confidence reach only the stamp, and the oplog reaches only the transaction.
        transaction = new FinalisationTransaction(writer, terminal.DeviceOrdinal, oplog, ids);
        stamp = new SecurityRowStamp(clock, confidence, terminal.DeviceOrdinal);
    }

    /// <summary>
    /// A rule the commit's proofs refused, translated into the verdict the
    /// register screen shows, with the offending line, serial or product
    /// carried along.
    /// </summary>
    internal static SaleFinalisationResult RefusalFor(
        SaleRuleRefusedException rule, SaleDraft draft)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(draft);

        // Any rule not listed here maps to RefusedDurableWriteFailed, so the screen treats an
        // unmapped refusal as a press to retry.
        var verdict = rule.Rule switch
        {
            SaleRule.ReturnExceedsRemaining
                or SaleRule.NoReceiptApproval => SaleFinalisationVerdict.RefusedReturnConflict,
            SaleRule.NoOpenSession => SaleFinalisationVerdict.RefusedRegisterSessionRequired,
            SaleRule.BelowMinimumPrice => SaleFinalisationVerdict.RefusedBelowMinimumPrice,
            SaleRule.PriceIsZero => SaleFinalisationVerdict.RefusedPriceIsZero,
            SaleRule.PriceChangeNotAllowed => SaleFinalisationVerdict.RefusedPriceChangeNotAllowed,
            SaleRule.ProductUnavailable => SaleFinalisationVerdict.RefusedProductUnavailable,
            SaleRule.FamilyHoldsStock => SaleFinalisationVerdict.RefusedFamilyHoldsStock,
            SaleRule.NegativeStock => SaleFinalisationVerdict.RefusedNegativeStock,
            SaleRule.AboveMrp => SaleFinalisationVerdict.RefusedAboveMrp,
            SaleRule.LotNotNamed => SaleFinalisationVerdict.RefusedLotNotNamed,
            SaleRule.SerialUnavailable => SaleFinalisationVerdict.RefusedSerialUnavailable,
            SaleRule.DeviceVariantMoved => SaleFinalisationVerdict.RefusedDeviceVariantMoved,
            SaleRule.DeviceIsOnePiece => SaleFinalisationVerdict.RefusedDeviceIsOnePiece,
            SaleRule.TradeInSeller => SaleFinalisationVerdict.RefusedTradeInSeller,
            SaleRule.TradeInDevice
                or SaleRule.TradeInDeviceUnknown => SaleFinalisationVerdict.RefusedTradeInDevice,
            SaleRule.TradeInDeviceGone => SaleFinalisationVerdict.RefusedTradeInUnavailable,
            SaleRule.TradeInNeedsProfessional => SaleFinalisationVerdict.RefusedTradeInNotPermitted,
            SaleRule.StoreCreditShort
                or SaleRule.StoreCreditNeedsProfessional => SaleFinalisationVerdict.RefusedStoreCreditShort,
            SaleRule.CreditLimit => SaleFinalisationVerdict.RefusedCreditLimit,
            SaleRule.CreditBlocked => SaleFinalisationVerdict.RefusedCreditBlocked,
            SaleRule.CreditNeedsCustomer => SaleFinalisationVerdict.RefusedCreditNeedsCustomer,
            SaleRule.DeviceNeedsPrice => SaleFinalisationVerdict.RefusedDeviceNeedsPrice,
            SaleRule.SaleAlreadyVoided
                or SaleRule.SaleIsVoided
                or SaleRule.SaleHasReturns => SaleFinalisationVerdict.RefusedCorrectionConflict,
            _ => SaleFinalisationVerdict.RefusedDurableWriteFailed,
        };

        // A figure is carried only for the money rules that measured one, converted from scaled
        // units in the sale's currency.
        Money? figure = rule.Rule is SaleRule.StoreCreditShort or SaleRule.CreditLimit
            ? Money.FromScaledUnits(rule.FigureScaled, draft.Currency)
            : null;
        // The line index comes from the exception as thrown; the store-credit refusals below throw
        // -1, meaning no line.
        var result = SaleFinalisationResult.Refused(verdict, draft.Currency, rule.LineIndex, figure);
        // Serial rules report the exception's Subject. BelowMinimumPrice instead reads the serial
        // from the draft line when the index is in range: LineIndex 3 on a two-line draft yields
        // an empty string. Only the listed product rules carry a product name.
        result = result with
        {
            OffendingSerialNo = rule.Rule is SaleRule.SerialUnavailable
                or SaleRule.DeviceVariantMoved or SaleRule.DeviceIsOnePiece
                or SaleRule.TradeInDeviceGone
                ? rule.Subject
                : rule.Rule is SaleRule.BelowMinimumPrice && rule.LineIndex >= 0
                    && rule.LineIndex < draft.Lines.Count
                        ? draft.Lines[rule.LineIndex].Input.SerialNo
                        : string.Empty,
            RefusedProductName = rule.Rule is SaleRule.PriceIsZero
                or SaleRule.ProductUnavailable or SaleRule.NegativeStock or SaleRule.BelowMinimumPrice
                or SaleRule.AboveMrp or SaleRule.DeviceNeedsPrice or SaleRule.FamilyHoldsStock
                    ? rule.ProductName
                    : string.Empty,
        };
        return result;
    }

    public async Task<SaleFinalisationResult> FinaliseAsync(
        SaleDraft draft,
        Guid userUid,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Disposed when the method returns, so the counter's hold spans every path, refusals and
        // the awaited commit included.
        using var hold = counter.BeginSale();

        // Eligibility first: a refused screen aborts before any row is
        // written.
        var rejection = SaleValidation.Validate(draft);
        // Validation's own result is returned unchanged, so its verdict reaches the caller as
        // Validate built it.
        if (rejection is { } finished)
        {
            return finished;
        }

        // The sale invoice series for this branch and register.
        var definition = NumberingSeriesResolver.Resolve(
            series, NumberedDocumentType.SaleInvoice, draft.BranchUid,
            draft.RegisterUid == Guid.Empty ? null : draft.RegisterUid);
        // A missing definition and a definition whose TryBuild fails give the same refusal, with
        // line index -1. An empty register uid is passed as null.
        if (definition is null || !definition.TryBuild(out var numberingSeries, out var fault))
        {
            return SaleFinalisationResult.Refused(
                SaleFinalisationVerdict.RefusedNoNumberingSeries,
                draft.Currency,
                -1);
        }

        // The exchange's return refuses one named way, before any row is
        // built.
        var exchange = draft.Exchange;
        // Only an ArgumentException from CheckSettlement becomes a refusal; any other exception
        // escapes to the caller.
        if (exchange is not null)
        {
            if (exchangeReturns is null)
            {
                return SaleFinalisationResult.Refused(
                    SaleFinalisationVerdict.RefusedExchangeUnavailable, draft.Currency, -1);
            }

            try
            {
                ReturnDocumentService.CheckSettlement(
                    exchange.Document, exchange.Settlement);
            }
            catch (ArgumentException)
            {
                return SaleFinalisationResult.Refused(
                    SaleFinalisationVerdict.RefusedExchangeUnavailable, draft.Currency, -1);
            }
        }

        // A correction on a node that mounted without it is refused before
        // any row is built.
        if (draft.Correction is not null && corrections is null)
        {
            return SaleFinalisationResult.Refused(
                SaleFinalisationVerdict.RefusedCorrectionUnavailable, draft.Currency, -1);
        }

        // Generated before the movements are prepared, because the sale's movements name it as
        // their source document, and the same uid goes into the write context and the commit
        // command.
        var documentUid = ids.NewId();

        // A trade-in refusal is known here, so a repeated press under a key
        // that already completed skips it, the way every other repeated press
        // is dropped.
        ISaleTradeIns? buyer = null;
        ITradeInPlan? tradePlan = null;
        // The trade-in service is resolved and planned only when the draft carries trade-ins;
        // buyer and tradePlan stay null otherwise, and BuildRows skips both trade-in steps.
        if (draft.TradeIns.Count > 0)
        {
            buyer = tradeIns?.Invoke();
            if (buyer is null)
            {
                return SaleFinalisationResult.Refused(
                    SaleFinalisationVerdict.RefusedTradeInUnavailable, draft.Currency, -1);
            }

            tradePlan = buyer.Prepare(draft);
            // A refused plan is returned only when the payment key is not already completed. Under
            // a completed key the press goes on to the commit, and the refused plan contributes no
            // movements because the Refusal: null pattern below fails.
            if (tradePlan.Refusal is { } pressed
                && !IsCompleted(draft.Payment.Operation.Key))
            {
                return SaleFinalisationResult.Refused(
                    pressed.Verdict, draft.Currency)
                    with { OffendingSerialNo = pressed.SerialNo };
            }
        }

        List<StockMovementRequest> requests;
        PreparedStockMovements prepared;
        try
        {
            // Requests are gathered in a fixed order: the voided sale's reversal, this sale's
            // lines, the exchange restock, then the trade-in. Prepare sees them in that order, and
            // CostsByLine matches by request index.
            requests = [];
            if (draft.Correction is { } forReversal && corrections is not null)
            {
                requests.AddRange(
                    corrections.ReversalMovements(forReversal.Void.SaleUid));
            }

            requests.AddRange(MovementsOf(draft, documentUid));

            if (draft.Exchange is { } displaySale)
            {
                requests.AddRange(
                    ReturnDocumentService.MovementsFor(displaySale.Document, displaySale.Restock));
            }

            if (tradePlan is { Refusal: null })
            {
                requests.AddRange(tradePlan.Movements);
            }

            // Any ArgumentException from building or preparing the requests maps to
            // RefusedLineQuantity with no line index argument.
            prepared = stock.Prepare(requests);
        }
        catch (ArgumentException)
        {
            return SaleFinalisationResult.Refused(
                SaleFinalisationVerdict.RefusedLineQuantity, draft.Currency);
        }

        // Read once before the commit, so the whole transaction sees one policy and one country.
        var stockPolicy = rules?.NegativeStock() ?? NegativeStockPolicy.Blocked;
        var country = rules?.Country() ?? string.Empty;
        // A credit rule is looked up only for a named customer who takes credit on account.
        FinalisationCreditRule? creditRule = rules is not null && draft.CustomerUid != Guid.Empty
            && draft.Payment.Lines.Any(tender =>
                tender.MethodClass == PaymentBehaviourClass.CreditOnAccount)
                ? rules.CreditFor(draft.CustomerUid)
                : null;
        // The only clock reading for this sale; occurredAt feeds the command, the write context,
        // the exchange return and the void below.
        var occurred = stamp.Take();
        var occurredAt = occurred.OccurredAtUtc;
        // The business day is the calendar's day for the clock reading, and the return window
        // check and every row's business day use it.
        var context = new SaleWriteContext(
            documentUid,
            userUid,
            calendar.DayOf(occurredAt),
            occurred,
            stamp,
            ids);
        // An empty register uid becomes null here, matching the numbering lookup above.
        var movementContext = new StockMovementContext(
            userUid,
            draft.RegisterUid == Guid.Empty ? null : draft.RegisterUid);

        // The return's own instants ride the sale's clock reading and its
        // business day, the way the movement instant already does.
        exchange = draft.Exchange is { } settled
            ? settled with
            {
                Document = settled.Document with { OccurredAtUtc = occurredAt },
                Context = settled.Context with
                {
                    EffectiveTime = occurredAt,
                    BusinessDay = context.BusinessDay,
                    SessionUid = draft.SessionUid == Guid.Empty
                        ? settled.Context.SessionUid
                        : draft.SessionUid,
                },
            }
            : null;

        // The return window is measured against the store's settings and the
        // sale's business day.
        if (exchange?.WindowCheck is { } windowCheck && rules is not null
            && !windowCheck.Allows(
                rules.ReturnWindowDays(), context.BusinessDay, userUid))
        {
            // The window is checked only for an exchange that carries a window check, and only
            // when rules are present; this refusal comes before the commit opens.
            return SaleFinalisationResult.Refused(
                SaleFinalisationVerdict.RefusedExchangeOutsideWindow, draft.Currency);
        }

        // The correction's void carries the sale's clock reading and business
        // day.
        var correction = draft.Correction is { } settledBill
            ? settledBill with
            {
                Void = settledBill.Void with
                {
                    OccurredAtUtc = occurredAt,
                    BusinessDay = context.BusinessDay,
                },
            }
            : null;
        // Both are filled by callbacks from inside BuildRows. They are read only after a Committed
        // outcome, so values from an aborted build are never reported.
        var returnNumber = string.Empty;
        IReadOnlyList<Money?> lineMrps = [];

        FinalisationResult committed;
        try
        {
            // The transaction calls the lambda with its own connection, the series number and the
            // business number. Everything BuildRows throws surfaces from this await and is sorted
            // by the catches below.
            committed = await transaction.CommitAsync(new FinalisationCommand(
                draft.Payment.Operation.Key,
                numberingSeries,
                occurredAt,
                calendar,
                context.DocumentUid,
                (connection, number, businessNumber) => BuildRows(
                    connection,
                    draft,
                    context,
                    movementContext,
                    prepared,
                    definition.Uid,
                    number,
                    businessNumber,
                    exchange,
                    written => returnNumber = written,
                    resolved => lineMrps = resolved,
                    correction,
                    stockPolicy,
                    creditRule,
                    country,
                    buyer,
                    tradePlan)),
                cancellationToken).ConfigureAwait(false);
        }
        catch (SaleRuleRefusedException rule)
        {
            // Each SqliteOperationException filter is tested in order. A return-key conflict
            // counts only when there is an exchange, a correction conflict only when there is a
            // correction. A failure matching none of the filters escapes to the caller.
            return RefusalFor(rule, draft);
        }
        catch (SqliteOperationException failure)
            when (exchange is not null && IsReturnKeyConflict(failure))
        {
            return SaleFinalisationResult.Refused(
                SaleFinalisationVerdict.RefusedReturnConflict, draft.Currency);
        }
        catch (SqliteOperationException failure)
            when (correction is not null && IsCorrectionConflict(failure))
        {
            return SaleFinalisationResult.Refused(
                SaleFinalisationVerdict.RefusedCorrectionConflict, draft.Currency);
        }
        catch (SqliteOperationException failure) when (IsMediumFailure(failure))
        {
            // A full medium is a retryable verdict, not a commit fault.
            return SaleFinalisationResult.Refused(
                SaleFinalisationVerdict.RefusedDurableWriteFailed, draft.Currency);
        }

        // Translate builds the verdict from the transaction's outcome; only Committed takes the
        // line MRPs gathered during this build.
        var result = Translate(committed, draft, calendar);
        if (committed.Outcome == FinalisationOutcome.Committed)
        {
            result = result with { LineMrps = lineMrps };
        }

        // The exchange return's number rides the sale's answer.
        return committed.Outcome == FinalisationOutcome.Committed
            && returnNumber.Length > 0
            ? result with { ExchangeReturnNumber = returnNumber }
            : result;
    }

    // The one test that lets a press find its own key already in the operation
    // table. Read outside the transaction; the in-transaction guard stays the
    // authoritative one.
    private bool IsCompleted(OperationKey key) =>
        writer.Read(connection => new SqliteOperationStore(connection).Read(key))
            is CompletedOperation;

    // The natural keys a correction's or an exchange return's rows collide
    // on, which surface as the medium's constraint violation rather than
    // through the operation store.
    private static bool IsCorrectionConflict(SqliteOperationException failure) =>
        failure.ResultCode == raw.SQLITE_CONSTRAINT && (failure.Message.Contains("void_record.sale_uid", StringComparison.Ordinal)
            || failure.Message.Contains("sale_correction.", StringComparison.Ordinal));

    /// <summary>
    /// Matches a constraint failure whose message names the return document's client key column,
    /// using an ordinal substring test on the SQLite message text.
    /// </summary>
    private static bool IsReturnKeyConflict(SqliteOperationException failure) =>
        failure.ResultCode == raw.SQLITE_CONSTRAINT && failure.Message.Contains(
            "return_document.client_key", StringComparison.Ordinal);

    // The medium's refusals a full SD card produces as well as a broken one:
    // read-only, I/O error, full, and cannot-open.
    private static bool IsMediumFailure(SqliteOperationException failure) =>
        failure.ResultCode is raw.SQLITE_FULL or raw.SQLITE_IOERR or raw.SQLITE_CANTOPEN or raw.SQLITE_READONLY;

    /// <summary>
    /// Proofs come before any row is built, and the first proof that throws decides the refusal.
    /// Rows are then gathered in order: document, store credit, exchange return and link,
    /// correction, trade-in, movements, commission. The audit entry is appended last.
    /// </summary>
    private List<FinalisationRow> BuildRows(
        DatastoreConnection connection,
        SaleDraft draft,
        SaleWriteContext context,
        StockMovementContext movementContext,
        PreparedStockMovements prepared,
        Guid seriesUid,
        long number,
        string businessNumber,
        ExchangeReturn? exchange,
        Action<string> onReturnNumbered,
        Action<IReadOnlyList<Money?>> onMrps,
        SaleCorrection? correction,
        NegativeStockPolicy stockPolicy,
        FinalisationCreditRule? creditRule,
        string country,
        ISaleTradeIns? buyer,
        ITradeInPlan? tradePlan)
    {
        // The customer requirement for credit is always checked; the credit limit only when
        // FinaliseAsync found a credit rule for a named customer paying on account.
        SaleRuleChecks.CreditNeedsCustomer(draft);
        if (creditRule is { } rule)
        {
            SaleRuleChecks.CreditLimit(connection, draft, rule);
        }

        bool serialsChecked = false;
        // Serial proofs run before the stock and price checks, so a misplaced or duplicated unit
        // is reported as such rather than as a stock shortfall.
        ProveUnits(connection, draft, correction, ref serialsChecked);
        if (!serialsChecked)
        {
            RefuseNamedUnits(draft);
        }

        // The negative-stock check reads the prepared movements, so reversal, restock and trade-in
        // movements in the same batch count alongside the sale's own.
        SaleRuleChecks.NegativeStockBlocked(connection, draft, prepared, stockPolicy);
        CheckDevicePrices(connection, draft);
        SaleRuleChecks.PricesAreNotZero(draft);
        SaleRuleChecks.TypedPricesAreAllowed(connection, draft);
        SaleRuleChecks.FamilyHoldsNoStock(connection, draft);
        SaleRuleChecks.ProductsAreAvailable(draft, rules?.ProductAvailability);
        SaleRuleChecks.LotsAreNamed(connection, draft);
        // Built from the prepared movements; only products that moved in this commit have an
        // entry.
        var productUnits = ProductUnitsOf(prepared);
        // The resolved MRPs are handed out before the later checks; the caller reports them only
        // if the commit succeeds.
        var mrps = SaleRuleChecks.WithinMrp(connection, draft, productUnits);
        onMrps(mrps);
        // The result is not a refusal; it is passed to the sale's audit entry at the end.
        var belowMinimum = SaleRuleChecks.AtOrAboveMinimum(
            connection, draft, productUnits, mrps);

        // The trade-in's early rows, before the stock movements are built.
        if (buyer is not null && tradePlan is not null)
        {
            // The trade-in's early rows are written before stock.BuildRows lays out this commit's
            // movement rows.
            buyer.WriteEarlyRows(tradePlan, connection, context, draft, terminal);
        }

        // Movement rows are built here so their applied costs can be given to the sale lines, but
        // they are added to the list only after the document, credit, exchange, correction and
        // trade-in rows.
        var movements = stock.BuildRows(
            connection,
            movementContext,
            prepared,
            new StockMovementInstant(
                context.Timestamps.OccurredAtUtc,
                context.BusinessDay,
                context.Timestamps));

        // The unit facts each serial line's row carries, read
        // once here; the rows dispatch below is synchronous and needs them in
        // hand.
        var unitFacts = new Dictionary<int, string>();
        // Facts are keyed by line index, so only serial lines whose store has facts carry them
        // into their document row.
        ReadUnitFacts(connection, draft, country, unitFacts);
        // Each line's cost comes from CostsByLine, which throws when the movements cannot be
        // paired back to lines. Warranty copies are requested for every line's product and serial
        // on the sale's business day.
        var rows = new List<FinalisationRow>(SaleDocumentRows.Build(
            draft,
            context,
            seriesUid,
            number,
            businessNumber,
            CostsByLine(draft, prepared, movements),
            productUnits,
            SqliteWarrantyCovers.CopiesFor(
                connection,
                [.. draft.Lines.Select(line => (line.Input.ProductUid, line.Input.SerialUid))],
                context.BusinessDay,
                unit => {
                    // Called back per unit by the warranty copy; it returns whatever condition and
                    // facts the serial store holds for that unit.
                    ReadWarrantyBasis(connection, unit, out var basis);
                    return basis;
                }),
            unitFacts,
            mrps).Rows);

        // The store-credit tender's spend rows, checked against the
        // customer's vouchers.
        bool creditTendersChecked = false;
        // Redemption rows go into the same list as the sale rows, so the voucher spend commits or
        // aborts with the sale.
        AddStoreCreditRows(
            connection, draft, context, businessNumber, rows, ref creditTendersChecked);
        if (!creditTendersChecked)
        {
            RefuseStoreCreditTender(connection, draft);
        }

        // The exchange's return rows carry the sale's own clock reading and
        // business day, followed by the row linking the return to the sale.
        if (exchange is not null && exchangeReturns is not null)
        {
            var exchangeInstant = new StockMovementInstant(
                context.Timestamps.OccurredAtUtc,
                context.BusinessDay,
                context.Timestamps);
            // The factory is invoked only when a row build needs the return service.
            var returnService = exchangeReturns();
            // The return's rows are appended to the shared list; its exchange resolution names
            // this sale's payment operation key, which ties the return to the same press.
            var returned = returnService.BuildRows(
                connection,
                exchange.Document,
                exchange.Settlement,
                exchange.Context,
                exchangeInstant,
                rows,
                chainTo: default,
                exchangeResolution: new DocumentOperation(draft.Payment.Operation.Key, draft.Payment.Operation));
            // The business number is handed back through the callback, and FinaliseAsync puts it
            // into the answer after a Committed outcome.
            onReturnNumbered(returned.BusinessNumber);
            // The link row is added after the return's rows, so the return it references is
            // inserted first.
            rows.Add(ExchangeLinkRow(
                returned.Uid, context.DocumentUid, exchange.AppliedToSale,
                context.BusinessDay, terminal.DeviceOrdinal, context.Timestamps.OccurredAtUtc));
        }

        if (correction is not null && corrections is not null)
        {
            var exchangeInstant = new StockMovementInstant(
                context.Timestamps.OccurredAtUtc,
                context.BusinessDay,
                context.Timestamps);
            // The void gets a fresh uid and the sale's instant. After its rows come the link to
            // the new sale and the audit entry, which records the new sale's number and total in
            // scaled units.
            corrections.BuildRows(
                connection, correction.Void, correction.Context, ids.NewId(), exchangeInstant, rows,
                exchangeResolution: new DocumentOperation(draft.Payment.Operation.Key, draft.Payment.Operation));
            rows.Add(corrections.CorrectionLinkRow(
                correction.Void, context.DocumentUid, exchangeInstant));
            corrections.AuditCorrection(
                connection,
                correction.Void,
                context.DocumentUid,
                businessNumber,
                draft.Totals.Total.ScaledUnits,
                exchangeInstant);
        }

        if (buyer is not null && tradePlan is not null)
        {
            buyer.AppendRows(tradePlan, connection, context, draft, terminal, rows);
        }

        // Movement rows land after every document row that their source uids point at.
        rows.AddRange(movements.Rows);

        // This sale's commission rows, after its movements.
        AddCommissionRows(connection, draft, context, rows);

        // The sale's audit row, last.
        SaleAudit.Append(connection, draft, context, terminal, belowMinimum);

        // FinaliseAsync hands these rows back to the transaction through the lambda, after every
        // proof in this build has passed.
        return rows;
    }

    private void AddCommissionRows(
        DatastoreConnection connection,
        SaleDraft draft,
        SaleWriteContext context,
        List<FinalisationRow> rows)
    {
        // On an exchange the returned goods are set against the sale's
        // commission, and the return gets its own commission rows.
        long creditSubtractandScaled = 0;
        // On an exchange, the returned goods' scaled value is set against this sale's commission.
        // The return's own rows are measured against line subtotal plus discounts: with goods of
        // 5000 scaled units, ForSale receives 5000 as the credit subtractand.
        if (draft.Exchange is { } exchange)
        {
            creditSubtractandScaled = exchange.Document.Goods.ScaledUnits;
            rows.AddRange(SalespersonCommission.CommissionRows.ForExchange(
                connection,
                exchange.Document,
                (draft.Totals.LineSubtotal + draft.Totals.Discounts).ScaledUnits,
                context.DocumentUid,
                ids.NewId,
                new StockMovementInstant(
                    context.Timestamps.OccurredAtUtc,
                    context.BusinessDay,
                    context.Timestamps),
                terminal.DeviceOrdinal));
        }

        var commission = SalespersonCommission.CommissionRows.ForSale(
            draft,
            context.DocumentUid,
            ids.NewId(),
            context.BusinessDay,
            terminal.DeviceOrdinal,
            context.Timestamps,
            creditSubtractandScaled);
        // ForSale may return null, and then no commission row is written for the sale.
        if (commission is not null)
        {
            rows.Add(commission);
        }
    }

    private void AddStoreCreditRows(
        DatastoreConnection connection,
        SaleDraft draft,
        SaleWriteContext context,
        string businessNumber,
        List<FinalisationRow> rows,
        ref bool handled)
    {
        handled = true;
        // A draft with no store-credit method configured writes no redemption rows.
        if (draft.StoreCreditMethodUid == Guid.Empty)
        {
            return;
        }

        // All tenders using the store-credit method are summed: tenders of 3000 and 2000 scaled
        // units give 5000 to allocate.
        long tenderedScaled = 0;
        foreach (var tender in draft.Payment.Lines)
        {
            if (tender.MethodUid == draft.StoreCreditMethodUid)
            {
                tenderedScaled += tender.Amount.ScaledUnits;
            }
        }

        // A total of zero or less writes nothing, so a fully reversed or empty credit tender never
        // touches vouchers.
        if (tenderedScaled <= 0)
        {
            return;
        }

        // The allocation draws only from the draft's named vouchers for its customer. A null
        // result refuses the sale as StoreCreditShort with line -1 and no figure.
        var spent = StoreCreditRows.AllocateFor(
            connection, draft.StoreCreditVoucherUids, draft.CustomerUid, tenderedScaled,
            StoreCreditRows.Micros(context.Timestamps.OccurredAtUtc));
        if (spent is null)
        {
            throw new SaleRuleRefusedException(
                SaleRule.StoreCreditShort, 0, -1);
        }

        // One Redeemed entry per allocated slice, linked to the voucher's issue entry and carrying
        // the voucher uid as its source line.
        foreach (var (voucherUid, issueEntryUid, takenScaled) in spent)
        {
            rows.Add(StoreCreditRows.Entry(
                ids.NewId(),
                issueEntryUid,
                StoreCreditDirection.Redeemed,
                Money.FromScaledUnits(takenScaled, draft.Currency),
                context.DocumentUid,
                businessNumber,
                context.UserUid,
                context.BusinessDay,
                terminal.DeviceOrdinal,
                context.Timestamps.OccurredAtUtc,
                sourceLineUid: voucherUid));
        }
    }

    private static void RefuseStoreCreditTender(
        DatastoreConnection connection, SaleDraft draft)
    {
        foreach (var tender in draft.Payment.Lines)
        {
            var isCreditClass = tender.Amount.ScaledUnits > 0
                && CatalogRead.Count(
                    connection,
                    "SELECT count(*) FROM payment_method WHERE uid = ?1 AND code = ?2;",
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, tender.MethodUid);
                        raw.sqlite3_bind_text(statement, 2, "store_credit");
                    }) > 0;
            if (isCreditClass)
            {
                throw new SaleRuleRefusedException(
                    SaleRule.StoreCreditShort, 0, -1);
            }
        }
    }

    private static void ProveUnits(
        DatastoreConnection connection, SaleDraft draft, SaleCorrection? correction, ref bool handled)
    {
        ProveSerialsInStock(connection, draft, correction);
        handled = true;
    }

    private static void RefuseNamedUnits(SaleDraft draft)
    {
        for (var index = 0; index < draft.Lines.Count; index++)
        {
            if (draft.Lines[index].Input.SerialUid is not null)
            {
                throw new SaleRuleRefusedException(SaleRule.SerialUnavailable, 0, index)
                {
                    Subject = draft.Lines[index].Input.SerialNo,
                };
            }
        }
    }

    private static void CheckDevicePrices(
        DatastoreConnection connection, SaleDraft draft) =>
        SaleRuleChecks.DevicesHavePrice(connection, draft);

    private static void ReadUnitFacts(
        DatastoreConnection connection,
        SaleDraft draft,
        string country,
        Dictionary<int, string> into)
    {
        // Copies each entry into the caller's dictionary, overwriting any entry already at that
        // line index.
        foreach (var (line, json) in UnitFactsOf(connection, draft, country))
        {
            into[line] = json;
        }
    }

    // The unit's condition and facts its warranty cover is copied from.
    private static void ReadWarrantyBasis(
        DatastoreConnection connection,
        Guid unit,
        out (DeviceCondition? Condition, DeviceFacts Facts)? basis)
    {
        basis = SqliteSerialStore.WarrantyBasisWithin(connection, unit);
    }

    // The row linking an exchange's return to the sale it was
    // settled against; the return's rows are emitted first, so the link
    // references a return that already exists.
    private static FinalisationRow ExchangeLinkRow(
        Guid returnUid,
        Guid saleUid,
        Money credit,
        DateOnly businessDay,
        int deviceOrdinal,
        DateTimeOffset occurredAtUtc) =>
        new(
            """
            INSERT INTO exchange_link (
              return_uid, sale_uid, credit_e4, business_day, device_ordinal, occurred_at_utc)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6);
            """,
            statement =>
            {
                // Parameters bind positionally to the six columns, in the order they are listed in
                // the INSERT.
                SecurityRowStamp.BindUid(statement, 1, returnUid);
                SecurityRowStamp.BindUid(statement, 2, saleUid);
                // The credit is stored as the money's scaled units in the credit_e4 column.
                raw.sqlite3_bind_int64(statement, 3, credit.ScaledUnits);
                // DayNumber counts days from 1 January of year 1, so the business day is stored as
                // a plain integer.
                raw.sqlite3_bind_int(statement, 4, businessDay.DayNumber);
                raw.sqlite3_bind_int(statement, 5, deviceOrdinal);
                // Ticks are 100 ns, so dividing the difference from the Unix epoch by 10 gives
                // microseconds: one second after the epoch is 10,000,000 ticks, stored as
                // 1,000,000.
                raw.sqlite3_bind_int64(
                    statement, 6, (occurredAtUtc.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks) / 10);
            });

    // The unit each product moves in, resolved once for this commit.
    private static Dictionary<Guid, Unit> ProductUnitsOf(PreparedStockMovements prepared)
    {
        // Movements whose product has no unit are skipped; a product moving more than once keeps
        // the unit from its last movement.
        var units = new Dictionary<Guid, Unit>();
        foreach (var (request, product) in prepared.Movements)
        {
            if (product is { ProductUnit: { } tracking })
            {
                units[request.ProductUid] = tracking;
            }
        }

        return units;
    }

    // A sale line's cost rides its sale-reason movement's applied cost, so
    // the line's cost is the unit cost the ledger applied.
    private static Dictionary<int, LineCost> CostsByLine(
        SaleDraft draft, PreparedStockMovements prepared, StockMovementRows movements)
    {
        // The cart's lines that name a product, in order.
        var saleLines = new Queue<int>();
        // Only lines naming a product are queued: lines [A, note, B] give the queue 0, 2, matching
        // the movements MovementsOf creates.
        for (var index = 0; index < draft.Lines.Count; index++)
        {
            if (draft.Lines[index].Input.ProductUid != Guid.Empty)
            {
                saleLines.Enqueue(index);
            }
        }

        // The prepared movements in request order: each sale-reason movement
        // is taken by the next line that names a product.
        var requestedLines = new Dictionary<int, int>();
        // Each sale-reason request takes the next queued line. With a reversal at request 0 and
        // sales at 1 and 2, the map becomes {1: 0, 2: 2}; other reasons are skipped.
        for (var request = 0; request < prepared.Movements.Count; request++)
        {
            if (prepared.Movements[request].Request.Reason != MovementReason.Sale)
            {
                continue;
            }

            // More sale movements than product lines throws InvalidOperationException rather than
            // a rule refusal.
            if (!saleLines.TryDequeue(out var line))
            {
                throw new InvalidOperationException(
                    "The batch holds more sale movements than the cart holds lines with a product (INV-VAL-004).");
            }

            requestedLines.Add(request, line);
        }

        // Only when every line was paired and every ledger row names its
        // request can a row's cost be given to its line.
        var byLine = new Dictionary<int, LineCost>();
        // Costs are assigned only when every product line was paired and every ledger row names
        // its request; otherwise the method throws instead of guessing.
        if (saleLines.Count == 0
            && movements.RequestIndexes is { Count: var count }
            && count == movements.Entries.Count)
        {
            for (var row = 0; row < movements.Entries.Count; row++)
            {
                // Ledger rows from non-sale requests find no line and are skipped; if two rows
                // trace to one request, the later row's cost wins.
                if (requestedLines.TryGetValue(movements.RequestIndexes[row], out var laid))
                {
                    var entry = movements.Entries[row];
                    byLine[laid] = new LineCost(entry.UnitCostApplied, entry.Basis);
                }
            }

            return byLine;
        }

        throw new InvalidOperationException(
            "The sale's movements cannot be matched to its lines, so no line can be given its own cost (INV-VAL-004).");
    }

    // One sale-reason movement per cart line that names a product,
    // in line order so the costs can be paired back to lines.
    private static List<StockMovementRequest> MovementsOf(SaleDraft draft, Guid documentUid)
    {
        var requests = new List<StockMovementRequest>(draft.Lines.Count);
        foreach (var line in draft.Lines)
        {
            // Lines without a product produce no movement, and CostsByLine's queue skips the same
            // lines.
            if (line.Input.ProductUid == Guid.Empty)
            {
                continue;
            }

            requests.Add(new StockMovementRequest(
                line.Input.ProductUid,
                draft.LocationUid,
                line.Input.Quantity,
                MovementDirection.Decrease,
                MovementReason.Sale,
                StockSourceType.Sale,
                documentUid,
                BatchUid: line.Input.BatchUid,
                SerialUid: line.Input.SerialUid));
        }

        return requests;
    }

    /// <summary>
    /// Committed and Replayed carry the issue time in business-local time;
    /// ReplayedDocumentUnavailable carries none. All three use line index -1 and a zero amount in
    /// the draft's currency.
    /// </summary>
    private static SaleFinalisationResult Translate(
        FinalisationResult committed, SaleDraft draft, BusinessDayCalendar calendar) =>
        committed.Outcome switch
        {
            FinalisationOutcome.Committed => new SaleFinalisationResult(
                SaleFinalisationVerdict.Completed,
                committed.DocumentUid,
                committed.BusinessNumber,
                committed.BusinessDay,
                -1,
                Money.Zero(draft.Currency))
            {
                IssuedAt = calendar.TimeZone.ToBusinessLocal(committed.OccurredAtUtc),
            },

            FinalisationOutcome.Replayed => new SaleFinalisationResult(
                SaleFinalisationVerdict.Replayed,
                committed.DocumentUid,
                committed.BusinessNumber,
                committed.BusinessDay,
                -1,
                Money.Zero(draft.Currency))
            {
                IssuedAt = calendar.TimeZone.ToBusinessLocal(committed.OccurredAtUtc),
            },

            FinalisationOutcome.ReplayedDocumentUnavailable =>
                new SaleFinalisationResult(
                    SaleFinalisationVerdict.ReplayedDocumentUnavailable,
                    committed.DocumentUid,
                    committed.BusinessNumber,
                    committed.BusinessDay,
                    -1,
                    Money.Zero(draft.Currency)),

            // Collision, read miss and unknown are "this press did not
            // complete, re-drive".
            _ => SaleFinalisationResult.Refused(
                SaleFinalisationVerdict.RefusedDurableWriteFailed, draft.Currency),
        };
}
