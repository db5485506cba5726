/*
 * Builds the sales screen's return-completion view and the sales history screen. A finished
 * return's settlement rows are read once and reused for several outputs: a stored receipt, a cash
 * total that leaves out exchange credit, per-method rows with icons, and a store-credit voucher
 * when the store-credit method was paid out. All of these go into one completion result opened on
 * the sales screen. The other members resolve the store-credit method and return-window facts,
 * track the correction cart through the shared correctionWatchedCart and correctionInProgress
 * fields, wire the history screen's hooks, and default or credit the salesperson through
 * ref-parameter helpers.
 */
using System.ComponentModel;
using TalroVia.Adapters.Hardware.Pdf;
using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Reads the settlement, builds the receipt and display facts, then adds store credit when any
    /// was given, and opens the completion; approvedByName is only passed to the receipt, where it
    /// is recorded for returns without an invoice.
    /// </summary>
    private void ShowReturnCompletion(SalesViewModel screen, ReturnDocument document, string replacementSaleNumber,
        string approvedByName = "")
    {
        // The same settlement list feeds the receipt, the cash total, the display rows and the
        // store-credit lookup, so all four agree.
        var settlement = ReturnDocuments.SettlementOf(document.Uid);
        var calendar = BusinessCalendar();
        var issuedAt = calendar.TimeZone.ToBusinessLocal(document.OccurredAtUtc);
        var currency = document.Total.Currency;
        // The receipt is built before the voucher is known; a voucher is added afterwards with a
        // with-expression.
        var receipt = ReturnReceiptOf(document, settlement, issuedAt, approvedByName);
        // Cash sums every row except exchange credit; for example, rows of 300 cash and 200
        // exchange credit give 300. Only exchange-credit rows are left out.
        var cash = Money.Zero(currency);
        foreach (var row in settlement)
            if (!ExchangeCredit.Is(row.MethodUid))
                cash += row.Amount;
        // The catalogue is listed once, outside the per-row lambda, and each settlement row is
        // matched against it by uid.
        var catalog = PaymentMethods.List();
        var facts = new ReturnCompletionFacts(
            document.SaleNumber,
            replacementSaleNumber,
            document.Lines.Select(line => new ReturnCompletionLine(
                    line.ProductName, line.Quantity, line.Net, line.InPack))
                .ToArray(),
            document.Tax,
            document.Total,
            document.SettledToKhata,
            settlement.Select(row =>
            {
                var methodName = row.MethodName;
                var amount = row.Amount;
                var method = catalog
                    .FirstOrDefault(method => method.Uid == row.MethodUid);
                // Exchange credit gets the sync icon even if it is not in the catalogue. A uid
                // with no catalogue match falls back to the generic payment icon, and any other
                // row uses its method's own icon.
                var icon = ExchangeCredit.Is(row.MethodUid)
                    ? FluentIcons.Common.Symbol.ArrowSyncCircle
                    : method is null
                        ? FluentIcons.Common.Symbol.Payment
                        : PaymentViewModel.IconFor(method);
                return new ReturnCompletionSettlement(methodName, amount, icon);
            })
                .ToArray(),
            Credit: null)
        {
            // The facts carry the without-invoice flag so the completion view knows no invoice was
            // issued.
            WithoutReceipt = document.IsWithoutInvoice
        };
        // Both outputs start null and stay null when no store credit was given, so the facts and
        // receipt are then left unchanged.
        StoreCreditGiven? givenCredit = null;
        FinalisedStoreCreditVoucher? credit = null;
        BuildStoreCreditGiven(document, settlement, ref givenCredit, ref credit);
        if (givenCredit is not null) facts = facts with { Credit = givenCredit };
        if (credit is not null) receipt = receipt with { Voucher = credit };
        // The finalisation result carries the Completed verdict, the return's uid, business number
        // and business day, and the same business-local IssuedAt time that the receipt uses.
        screen.OpenReturnCompletion(
            new SaleCompletionResult(
                new SaleFinalisationResult(
                    SaleFinalisationVerdict.Completed,
                    document.Uid,
                    document.BusinessNumber,
                    calendar.DayOf(document.OccurredAtUtc),
                    -1,
                    Money.Zero(currency))
                { IssuedAt = issuedAt },
                receipt,
                null,
                true),
            cash,
            facts);
    }

    /// <summary>
    /// Returns early, leaving both refs untouched, when there is no store-credit method, nothing
    /// was settled to it, or no issued entry exists for the return's business number; once given is
    /// set, voucher is always set too.
    /// </summary>
    private void BuildStoreCreditGiven(ReturnDocument document, IReadOnlyList<ReturnSettlement> settlement,
        ref StoreCreditGiven? given, ref FinalisedStoreCreditVoucher? voucher)
    {
        // The method is resolved by its code on each call, and an archived method counts as none.
        if (StoreCreditRefundMethod() is not { } storeCredit) return;
        var issued = document.Total;
        // Adds every row paid through the store-credit method; two rows of 50 and 25 give 75.
        var given_ = Money.Zero(issued.Currency);
        foreach (var row in settlement)
            if (row.MethodUid == storeCredit.Uid) given_ += row.Amount;
        if (given_.IsZero) return;
        var entry = StoreCredits.FindIssued(document.BusinessNumber);
        if (entry is null) return;
        // One tick is taken off the expiry instant, so an expiry at the exact start of a business
        // day reports the day before as its date. With no voucher or no expiry, the date is null.
        var expires = StoreCredits.VoucherOf(entry.Uid)?.ExpiresAtUtc is { } instant
            ? (DateOnly?)BusinessCalendar().DayOf(instant.AddTicks(-1))
            : null;
        // An empty customer uid skips the lookup, which leaves the holder null and the name and
        // reference empty.
        var holder = entry.CustomerUid == Guid.Empty ? null : Customers.Find(entry.CustomerUid);
        // A named customer shows the name, a nameless one the typed primary phone, and a walk-in
        // or unknown holder shows an empty string.
        var who = holder is { IsWalkIn: false } cust
            ? cust.Name.Length > 0
                ? cust.Name
                : cust.PrimaryPhone?.Typed ?? string.Empty
            : string.Empty;
        // The phone reference is looked up only for a non-walk-in holder.
        var reference = holder is { IsWalkIn: false } ? CustomerPhoneOf(entry.CustomerUid) : string.Empty;
        given = new StoreCreditGiven(who, given_, expires);
        var business = ReceiptReferenceOf(PrintedBusinessNameOf(BusinessProfiles.Read()));
        // The code stays empty unless the business reference and business number are both
        // non-empty, the number has no '*', and a current QR key exists. The encoding takes the
        // business, number, business day and the credit's scaled units.
        var code = "";
        if (business.Length > 0
            && document.BusinessNumber.Length > 0
            && !document.BusinessNumber.Contains('*', StringComparison.Ordinal)
            && ReceiptQrKeys.Current() is { } key)
            code = TalroVia.Application.Printing.StoreCreditVoucherCode.Encode(
                business, document.BusinessNumber, BusinessCalendar().DayOf(document.OccurredAtUtc),
                given_.ScaledUnits, key);
        voucher = new FinalisedStoreCreditVoucher(who, reference, given_, expires, code);
    }

    /// <summary>
    /// Builds a sales-return receipt whose totals come from the stored figures. Line discounts are
    /// summed and taken off goods, so goods of 1000 with discounts of 100 give 900, and the
    /// remaining totals are zero apart from tax and the total.
    /// </summary>
    private FinalisedDocumentReceipt ReturnReceiptOf(ReturnDocument document, IReadOnlyList<ReturnSettlement> settlement,
        DateTimeOffset issued, string approvedByName = "")
    {
        var currency = document.Total.Currency;
        var discounts = Money.Zero(currency);
        foreach (var line in document.Lines) discounts += line.Discount;
        var totals = TalroVia.Core.Documents.DocumentTotals.FromStored(
            document.Goods - discounts, discounts, document.Tax,
            Money.Zero(currency), Money.Zero(currency), document.Total,
            Money.Zero(currency), default, currency.DecimalPlaces);
        // Each line's price and amount use net minus its discount, so the line amounts match the
        // discounted goods figure in the totals.
        var stored = new FinalisedDocumentReceipt(
            document.Uid,
            TalroVia.Core.Numbering.NumberedDocumentType.SalesReturn,
            document.BusinessNumber,
            BusinessCalendar().DayOf(document.OccurredAtUtc),
            totals,
            document.Lines.Select(line => new FinalisedReceiptLine(
                    line.ProductName,
                    null,
                    line.Quantity,
                    FinalisedReceiptLine.PriceOf(line.UnitPrice, line.Quantity, line.Net - line.Discount),
                    line.Net - line.Discount,
                    "", "", "", "", null, null, line.InPack, null, "", null, "", null, null,
                    null, null, null, null))
                .ToArray(),
            settlement.Select(row => new FinalisedReceiptPayment(
                    row.MethodUid.ToString(),
                    row.MethodName,
                    row.Amount,
                    false,
                    false))
                .ToArray())
        {
            // An empty name yields null. A without-invoice return whose customer has a phone shows
            // "name · phone", and any other return shows just the name.
            CustomerDisplayName =
                document.CustomerName.Length == 0 ? null :
                document.IsWithoutInvoice && CustomerPhoneOf(document.CustomerUid) is { Length: > 0 } phone
                    ? $"{document.CustomerName} · {phone}"
                    : document.CustomerName,
            NoReceipt = document.IsWithoutInvoice
                ? new FinalisedNoReceipt(approvedByName)
                : null,
            SettledToKhata = document.SettledToKhata,
            IssuedAt = issued,
            CashierDisplayName = DisplayNameOf(Permissions.BeginActionAs().UserUid),
            BusinessReference = ReceiptReferenceOf(PrintedBusinessNameOf(BusinessProfiles.Read())),
        };
        return stored;
    }

    // ---------- sales / returns / history ----------

    /// <summary>
    /// The store-credit refund method, if there is one to mint a voucher against: the catalogue's
    /// method with the code <c>store_credit</c>, resolved by <i>code</i>, and one that is not archived.
    /// </summary>
    private RefundMethod? StoreCreditRefundMethod() =>
        PaymentMethods.List()
            .FirstOrDefault(method => string.Equals(method.Code, "store_credit", StringComparison.Ordinal)
                                   && !method.IsArchived) is { } method
            ? new RefundMethod(method.Uid, PaymentMethodNaming.NameOf(method), method.BehaviourClass, method.AccountCode)
            : null;

    /// <summary>Whether the refund is offered the store-credit option at all.</summary>
    private bool GivesStoreCredit() =>
        StoreCreditRefundMethod() is not null && RefundPolicySource.Current.AllowStoreCredit;


    /// <summary>The exchange-credit method's localised name.</summary>
    private string ExchangeCreditName() =>
        InterfaceLanguages.Text(TalroVia.Presentation.Localisation.ResourceKey.For("payment.method.exchange_credit"));

    /// <summary>The void-side return dependencies.</summary>
    private ReturnVoidDependencies ComposeReturnVoid() => new(
        new ReturnVoidDocumentService(StockMovementWriter, Ids, new AuditTerminal(DeviceOrdinal, SystemIdentity.AppVersion), Operations, oplog),
        new SqliteReturnVoidSource(writer),
        ReturnCorrectionSource,
        NegativeStockPolicyNow);

    /// <summary>The deadline's dependencies, with the admin threshold read from settings at each use.</summary>
    private ReturnWindowDependencies ComposeReturnWindow()
    {
        // FromSettings returns a resolver rather than a value, and the dependencies hold that
        // resolver, so the threshold is read when it is invoked.
        var resolve = ReturnWindow.FromSettings(
            Settings,
            new SettingScopeContext(BranchUid, RegisterUid, null));
        return new ReturnWindowDependencies(resolve, approverChecks);
    }

    /// <summary>
    /// The deadline's <i>screen</i> half: how <paramref name="document"/> (the history's row) stands
    /// against the return window as of today's business day. <c>null</c> when the actor holds the
    /// authority to return past it, or when <c>correcting</c>.
    /// </summary>
    private ReturnWindowFacts? ReturnWindowFactsToShow(
        UserActor actor, SaleHistoryDocument document, bool correcting)
    {
        // A correction, or an actor holding the over-window permission, gets no window facts at
        // all.
        if (correcting || actor.Permissions.Has(TalroVia.Application.Security.Permissions.SalesReturnOverWindow)) return null;
        // The resolver is invoked straight away, so the threshold is read from the current
        // settings for this branch and register.
        var maximumAge = ReturnWindow.FromSettings(
                Settings, new SettingScopeContext(BranchUid, RegisterUid, null))();
        // The sale's business day is judged against today's business day, taken from the effective
        // clock.
        return ReturnWindow.Judge(
            maximumAge, document.Summary.BusinessDay, BusinessCalendar().DayOf(Clock.Effective),
            document.Summary.BusinessNumber);
    }

    /// <summary>Drops the open correction once its cart is emptied.</summary>
    private void WatchCorrectionCart(SalesCart cart, SalesViewModel screen)
    {
        // Only the latest cart is remembered, so a repeat call with the same cart adds no second
        // handler.
        if (ReferenceEquals(correctionWatchedCart, cart)) return;
        correctionWatchedCart = cart;
        cart.Changed += (_, _) =>
        {
            // Runs on every cart change but acts only when the cart is empty and a correction is
            // open; clearing correctionInProgress first makes later empty notifications do
            // nothing.
            if (!cart.IsEmpty || correctionInProgress is null) return;
            correctionInProgress = null;
            // A finished sale empties the cart off the UI thread; the screen is only touched on it.
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) screen.SetCorrection(null);
            else Avalonia.Threading.Dispatcher.UIThread.Post(() => screen.SetCorrection(null));
        };
    }

    /// <summary>The correction plan the next confirmation settles.</summary>
    private SaleCorrection? CorrectionForDraft() =>
        correctionInProgress is not { } open ? null
        : Returns.Correct is null ? open.Plan
        : open.Plan.Refresh(open.OriginalTotal);

    /// <summary>
    /// Acts only when a correction completed for a known customer. The balance is read on a worker
    /// thread, and a warning is raised only when the shop owes that customer.
    /// </summary>
    private void ReportCreditLeftByCorrection(
        SaleConfirmationOutcome finished, SaleCorrection? correcting, string customerName)
    {
        if (correcting is null || finished.Completion is not { IsCompleted: true } completion
            || correcting.Context.CustomerUid == Guid.Empty)
            return;
        var customer = correcting.Context.CustomerUid;
        // The formatter and localiser are captured before Task.Run, so the background work uses
        // the ones current at call time.
        var formatter = FormatterNow();
        var localiser = InterfaceLanguages;
        _ = Task.Run(() =>
        {
            var remaining = CustomerLedger.BalanceOf(customer, TalroVia.Domain.Customers.PartyKind.Customer);
            if (remaining.Direction != TalroVia.Domain.Customers.BalanceDirection.ShopOwes) return;
            Notifier.Warning(localiser.Text(SalesHistoryStringKeys.VoidLeftCredit,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["name"] = customerName,
                    ["amount"] = formatter.Amount(remaining.Amount),
                }));
        });
    }

    private void AttachSaleHistoryExport(SalesHistoryViewModel model) =>
        model.AttachExport(HistoryExporter());

    /// <summary>
    /// Wires the history's printed tax invoice onto its bill pane: a taken copy, rendered as a PDF.
    /// </summary>
    private void AttachSaleHistoryInvoice(SalesHistoryViewModel model) => model.AttachInvoice(async (actor, saleUid, token) =>
    {
        // ConfigureAwait(true) resumes on the captured context before the outcome is mapped.
        var copy = await Reprinting.TakeCopyAsync(actor, saleUid, token).ConfigureAwait(true);
        // No copy taken means the invoice failed rather than was refused.
        if (copy is not { } taken) return new SaleInvoiceOutcome(SaleInvoiceKind.Failed);
        if (taken.Verdict == ReprintVerdict.PermissionDenied) return new SaleInvoiceOutcome(SaleInvoiceKind.Refused);
        if (taken.Verdict == ReprintVerdict.ExcessAuthorisationRequired) return new SaleInvoiceOutcome(SaleInvoiceKind.NeedsApproval);
        // Any verdict other than Reprinted, or a copy missing its document or marker, is treated
        // as failed.
        if (taken.Verdict != ReprintVerdict.Reprinted || taken.Document is not { } document || taken.Marker is not { } marker)
            return new SaleInvoiceOutcome(SaleInvoiceKind.Failed);
        // The copy marker's banner and attribution are joined with "  ·  " into one text for the
        // invoice.
        var invoice = ComposeInvoice(
            new SettingScopeContext(BranchUid, RegisterUid, null), document,
            marker.BannerText + "  ·  " + marker.AttributionText, null, null, null);
        // The file name is the title, a space, the business number and ".pdf"; for example, a
        // title of "Tax Invoice" and number "S-12" give "Tax Invoice S-12.pdf".
        return new SaleInvoiceOutcome(
            SaleInvoiceKind.Produced, PdfInvoiceRenderer.Render(invoice).Payload,
            invoice.Title + " " + document.BusinessNumber + ".pdf", taken.CopyNumber);
    });

    /// <summary>
    /// Every hook is attached before the drill-down range and any pending sale are applied, so an
    /// opened sale can already reprint, correct, void, invoice and export.
    /// </summary>
    private SalesHistoryView ComposeSalesHistory()
    {
        var lookups = new SalesHistoryLookups(
            SearchCustomerOptions, FindProductOptionsAsync, SaleHistoryStaff, SaleHistoryLocations,
            RegisterName);
        var screen = new SalesHistoryViewModel(
            SaleList, SaleDetails, InterfaceLanguages, FormatterNow(), BaseCurrency, SaleHistoryActor,
            SaleHistoryToday,
            SaleHistoryFirstDayOfWeek,
            EarliestSaleHistoryDay, lookups);
        screen.AttachReprint(ReprintSaleAsync);
        screen.AttachCorrect(BeginSaleCorrectionAsync);
        screen.AttachVoid(RunSaleVoidAsync);
        AttachSaleHistoryInvoice(screen);
        AttachSaleHistoryExport(screen);
        // An orders drill-down preselects its range and, when asked, ranks by total — largest first.
        var drill = TakeOrdersDrill(OrdersDrillTarget.SalesHistory);
        if (drill is not null)
        {
            screen.Duration.SelectRange(drill.Range);
            if (drill.LargestFirst) screen.SortBy("Total", ListSortDirection.Descending);
        }
        // A sale handed over for the history opens straight away.
        if (TakePendingSale() is { } pending) _ = screen.OpenAsync(pending);
        return new SalesHistoryView(screen);
    }

    /// <summary>The salesperson chooser: roster, names, whether sales are credited, and the cart's setter.</summary>
    private void ComposeSalespersonChooser(SalesViewModel screen, SalesCart cart)
    {
        // The roster, name lookup, crediting flag, cart setter and notifier are handed to the
        // screen in one call.
        screen.ConfigureSalespeople(Salespeople, SalespersonName, CreditsSalespeople,
            cart.SetSalesperson, Notifier);
    }
    /// <summary>
    /// Writes the defaulting task into the caller's ref slot.
    /// </summary>
    private void DefaultSalespersonFromSale(SalesCart cart, Guid originalSaleUid, ref Task work)
        => work = DefaultSalespersonAsync(cart, originalSaleUid);

    /// <summary>Defaults the cart's salesperson from the original sale, as an awaitable task.</summary>
    private Task DefaultSalespersonFrom(SalesCart cart, Guid originalSaleUid)
    {
        // A null slot falls back to a completed task, so callers can always await the result.
        Task? work = null;
        DefaultSalespersonFromSale(cart, originalSaleUid, ref work);
        return work ?? Task.CompletedTask;
    }

    /// <summary>The cart's salesperson's credit on the shop's commission terms; none while crediting is off or no one is chosen.</summary>
    private void ResolveSalespersonCredit(SalesCart cart, ref SalespersonCredit? credit)
        => credit = TalroVia.Application.SalespersonCommission.CommissionTerms.Resolve(
            cart.SalespersonUid, CreditsSalespeople(), CommissionShopTermsNow(), Users.Find);

    /// <summary>The salesperson credited with the cart's sale, if any.</summary>
    private SalespersonCredit? SalespersonCreditOf(SalesCart cart)
    {
        // Starts at null; the resolver overwrites it, and the commission terms decide when no one
        // is credited.
        SalespersonCredit? credit = null;
        ResolveSalespersonCredit(cart, ref credit);
        return credit;
    }
}
