using Avalonia.Threading;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Features.Variants;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Network;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Payments;
using TalroVia.Application.Printing;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Startup;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

/// <summary>The composition root: wires the libraries and exposes them to the UI.</summary>
public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Sends an issued voucher to its holder over the same path a finalised document takes.
    /// The receipt is built off the Avalonia thread; the result is read back on it, where the
    /// view decides what to say.
    /// </summary>
    private async Task<string> ShareVoucherAsync(StoreCreditVoucher voucher, VoucherHolder holder)
    {
        // ConfigureAwait(true) keeps the rest of the method on the Avalonia thread, where the
        // message is built and the share result is read back for the view.
        FinalisedDocumentReceipt finalised = await Task.Run(() => VoucherReceipt(voucher, holder)).ConfigureAwait(true);
        // An expiry instant is exclusive, so one tick is taken off before mapping to a business
        // day; a voucher expiring exactly at midnight shows the previous day as its last valid day
        // rather than the day it stops working.
        DateOnly? expires = voucher.ExpiresAtUtc is { } expiresAt
            ? BusinessCalendar().DayOf(expiresAt.AddTicks(-1))
            : null;
        string message = StoreCreditShare.Build(
            InterfaceLanguages, FormatterNow(), PrintedBusinessNameOf(BusinessProfiles.Read()),
            holder.Name, voucher.Left, expires);
        // The true argument is passed the same way the unpaid-bill invoice share passes it, so the
        // voucher travels the same document path.
        CompletionDocumentResult result = await completionDocuments
            .ShareAsync(finalised, true, holder.Phone, message)
            .ConfigureAwait(true);
        return StoreCreditShare.SayVoucherShare(InterfaceLanguages, result, holder.Phone);
    }

    private Quantity? OnHandAtPlace(Guid productUid, Guid locationUid)
    {
        // An unknown product gives null rather than zero, so callers can tell a missing product
        // from no stock.
        if (StockedProducts.Find(productUid) is not { } product)
        {
            return null;
        }

        // Stock is totalled in the product's base unit, whatever unit the place holds it in.
        return StockPositions.At(productUid, locationUid, product.BaseUnit).TotalQuantity;
    }

    /// <summary>The batches available for a product at a place, each with the quantity on hand.</summary>
    private List<(Batch, Quantity)> BatchesAtPlace(Guid productUid, Guid locationUid)
    {
        if (StockedProducts.Find(productUid) is not { } product)
        {
            // An unknown product gives an empty list, the same as a product with no batches there.
            return [];
        }

        List<(Batch, Quantity)> result = [];
        foreach (BatchStock stock in BatchPositions.AtLocation(productUid, locationUid, product.BaseUnit))
        {
            // Batch positions whose batch record cannot be found are left out, so the list can
            // hold fewer entries than there are positions.
            Batch? batch = BatchRecords.Find(stock.BatchUid);
            if (batch is not null)
            {
                result.Add((batch, stock.Quantity));
            }
        }

        return result;
    }

    /// <summary>What the approve-transfer flow says about a request, before anyone asks to approve it.</summary>
    private TransferApprovalPreview PreviewTransferApproval(Guid sourceUid, Guid destinationUid, IReadOnlyList<TransferLineRequest> lines)
    {
        // The transfer is valued at the source place in base currency, from scaled units, so the
        // approval rules see one money amount.
        Money value = Money.FromScaledUnits(
            TransferValuation.ValueScaledUnits(StockedProducts, StockPositions, sourceUid, lines.Select(line => (line.ProductUid, line.Quantity)), BaseCurrency),
            BaseCurrency);
        // The empty first argument makes the preview decide against no existing approvals, so it
        // tells what would be required before anyone asks.
        TransferApprovalDemand demand = TransferApprovalRules.Decide([], sourceUid, destinationUid, value);
        return new TransferApprovalPreview(demand.Required, value, demand.RuleUid);
    }

    /// <summary>The transfer store.</summary>
    public TalroVia.Application.Inventory.ITransferStore? Transfers { get; private set; }

    /// <summary>This register's transfer writer.</summary>
    public StockTransferService? TransferWriter { get; private set; }

    /// <summary>The guarded transfer dispatch operation.</summary>
    public DispatchTransferOperation? DispatchTransfer { get; private set; }

    /// <summary>The guarded transfer receipt operation.</summary>
    public ReceiveTransferOperation? ReceiveTransfer { get; private set; }

    /// <summary>The guarded transfer viewer operation.</summary>
    public ViewTransfersOperation? ViewTransfers { get; private set; }

    /// <summary>The guarded operation drafting a transfer from the dialog.</summary>
    public CreateTransferOperation? CreateTransfer { get; private set; }

    /// <summary>The guarded operation amending a transfer's note.</summary>
    public AmendTransferOperation? AmendTransfer { get; private set; }

    /// <summary>The guarded operation cancelling a draft transfer.</summary>
    public CancelTransferOperation? CancelTransfer { get; private set; }

    /// <summary>The guarded operation approving a parked transfer.</summary>
    public ApproveTransferOperation? ApproveTransfer { get; private set; }

    /// <summary>The guarded operation dispatching a draft from the dialog.</summary>
    public DispatchPreparedTransferOperation? DispatchPreparedTransfer { get; private set; }

    /// <summary>The shop's named approval rules.</summary>
    public ITransferApprovalRuleStore? TransferApprovalRuleSet { get; private set; }

    /// <summary>The guarded query the Transfers screen reads its counts from.</summary>
    public ViewTransferSummaryOperation? TransferSummaries { get; private set; }

    /// <summary>
    /// The Transfers card the dashboard shows, counted when it is built; place names and the
    /// shop's today are resolved through delegates.
    /// </summary>
    private TransfersCardViewModel NewTransfersCard() => new(
        InterfaceLanguages, FormatterNow(), TransferSummaries,
        uid => Locations.Find(uid)?.Name ?? string.Empty,
        () => BusinessCalendar().DayOf(Clock.Effective));

    /// <summary>The product a transfer line's reference points at, or empty when it is gone.</summary>
    private static Guid ProductOf(StockTransfer transfer, Guid lineUid) =>
        transfer.Lines.FirstOrDefault(line => line.Uid == lineUid)?.ProductUid ?? Guid.Empty;

    /// <summary>A place's name for display.</summary>
    private string LocationName(Guid locationUid) => Locations.Find(locationUid)?.Name ?? string.Empty;

    /// <summary>
    /// The unpaid bill behind the Sales toolbar button, stamped with the shop's local time;
    /// null when the cart is empty.
    /// </summary>
    private FinalisedDocumentReceipt? BuildUnpaidBill(SalesCart cart)
    {
        // An empty cart gives null, which ShowUnpaidBill reads as its cart-empty message.
        if (cart.IsEmpty)
        {
            return null;
        }

        // The bill is stamped with the shop's own wall-clock time, not the device time zone, so
        // the printed time matches the business day used below.
        DateTimeOffset businessNow = BusinessCalendar().TimeZone.ToBusinessLocal(Clock.Effective);
        // The operation reference carries only the shop-local hour, minute and second, so two
        // bills built within the same second share it, and bills built at the same time on
        // different days also repeat it.
        string operationUid = "K-" + businessNow.ToString("HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        return TalroVia.Application.Sales.SaleReceipts.UnpaidBill(
            cart, operationUid, BusinessCalendar().DayOf(Clock.Effective), businessNow,
            DisplayNameOf(Permissions.BeginActionAs().UserUid));
    }

    /// <summary>Queues the bill on the printer and reports how that went.</summary>
    private UnpaidBillPrintResult QueueUnpaidBill(FinalisedDocumentReceipt bill)
    {
        try
        {
            // The receipts give no ticket when no receipt printer is set up; a spooler that throws
            // ends up as Failed.
            PrintTicket? ticket = spoolingSaleReceipts?.PrintUnpaidBill(
                bill, bill.CashierDisplayName ?? string.Empty, bill.IssuedAt ?? Clock.Effective);
            return ticket is null
                ? new UnpaidBillPrintResult(UnpaidBillPrintOutcome.NoPrinter)
                : new UnpaidBillPrintResult(UnpaidBillPrintOutcome.Printed, ticket.Value.TargetName);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException)
        {
            return new UnpaidBillPrintResult(UnpaidBillPrintOutcome.Failed);
        }
    }

    /// <summary>Shows the assembled bill with its print and share actions, or says the cart is empty.</summary>
    private void ShowUnpaidBill(
        SalesViewModel screen, FinalisedDocumentReceipt? bill, Guid customerUid, bool heldSale, bool printNow)
    {
        // A missing receipt spooler is reported with the same cart-empty message as an empty cart,
        // and nothing is shown.
        if (bill is null || spoolingSaleReceipts is not { } receipts)
        {
            Notifier.Info(InterfaceLanguages.Text(UnpaidBillStringKeys.CartEmpty));
            return;
        }

        // When printing is not asked for up front, the view starts from NotPrintedYet and can still
        // print through the callback passed below.
        UnpaidBillPrintResult printed = printNow ? QueueUnpaidBill(bill) : new(UnpaidBillPrintOutcome.NotPrintedYet);
        bool invoicePrinter = completionDocuments.InvoicePrinterName() is not null;
        string band = receipts.UnpaidBand();
        UnpaidBillSummary summary = new(
            bill.CustomerDisplayName ?? screen.Localiser.Text(StringKeys.SalesCustomerWalkin),
            bill.BusinessNumber,
            bill.IssuedAt is { } issued ? FormatterNow().LocalTime(issued) : string.Empty,
            bill.Lines.Count,
            bill.CashierDisplayName ?? string.Empty,
            FormatterNow().Amount(bill.Totals.Total));
        UnpaidBillViewModel viewModel = new(
            screen.Localiser, summary, CustomerWhatsAppNumber(customerUid), receipts.UnpaidBillMessage(bill), printed,
            heldSale, invoicePrinter,
            () => Task.FromResult(QueueUnpaidBill(bill)),
            (document, number, message) => document == UnpaidBillDocument.Invoice
                ? completionDocuments.ShareAsync(bill, true, number, message, band)
                : completionDocuments.ShareReceiptPictureAsync(
                    receipts.ComposeUnpaidBillSlip(
                        bill, bill.CashierDisplayName ?? string.Empty, bill.IssuedAt ?? Clock.Effective,
                        completionDocuments.ReceiptPictureProfile().Width), $"Receipt {bill.BusinessNumber}", number, message),
            screen.CloseUnpaidBill);
        screen.OpenUnpaidBill(viewModel);
    }

    /// <summary>Formats the stored WhatsApp number, or empty for walk-in and missing phones.</summary>
    private string CustomerWhatsAppNumber(Guid customerUid)
    {
        // An empty uid, an unknown customer and a walk-in customer all give an empty number, so
        // the view offers no prefilled recipient.
        if (customerUid == Guid.Empty
            || Customers.Find(customerUid) is not { IsWalkIn: false } customer)
        {
            return string.Empty;
        }

        string? primary = customer.PrimaryPhone?.Typed;
        // The primary phone wins when it has text; otherwise the first stored phone with non-empty
        // text is used, and with none the result is empty.
        string? phone = string.IsNullOrEmpty(primary)
            ? customer.Phones.Select(entry => entry.Typed).FirstOrDefault(typed => typed.Length > 0)
            : primary;
        return phone ?? string.Empty;
    }

    /// <summary>
    /// The one word the publish-earlier-variant-splits switch must be given before anything is published.
    /// </summary>
    private const string PublishEarlierVariantSplitsConfirmation = "publish";

    /// <summary>
    /// Publishes the earlier variant splits that have no document, once the confirmation word is given.
    /// </summary>
    private async Task<DevSeedOutcome> PublishEarlierVariantSplitsCoreAsync(
        string? value, CancellationToken cancellationToken)
    {
        // The comparison is ordinal and exact, so case or surrounding spaces in the word count as
        // a different value and nothing is published.
        if (!string.Equals(value, PublishEarlierVariantSplitsConfirmation, StringComparison.Ordinal))
        {
            return new DevSeedOutcome(
                DevSeedVerdict.UnknownValue,
                FormattableString.Invariant($"The switch is given the word '{PublishEarlierVariantSplitsConfirmation}' and nothing else."));
        }

        GuardedOutcome<EarlierVariantSplitsPublished> outcome = await
            PublishEarlierVariantSplits.InvokeAsync(
                DevSeedActor(TalroVia.Application.Security.Permissions.InventoryAdjust),
                new PublishEarlierVariantSplitsRequest(),
                cancellationToken).ConfigureAwait(false);
        // Any verdict other than Allowed is reported as a refusal, with the verdict named in the
        // text.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return new DevSeedOutcome(DevSeedVerdict.Refused, FormattableString.Invariant($"The operation was refused: {outcome.Verdict}."));
        }

        // An allowed outcome is taken to carry a result.
        EarlierVariantSplitsPublished result = outcome.Result!;
        // Without a stock-adjustment numbering series no document can be numbered, so this is
        // reported as a refusal rather than as already applied.
        if (result.NoNumberingSeries)
        {
            return new DevSeedOutcome(DevSeedVerdict.Refused, "The shop has no stock-adjustment numbering series, so nothing was published.");
        }

        // Zero documents means every earlier split already has one, so running the switch again is
        // reported as already applied.
        return result.Documents == 0
            ? new DevSeedOutcome(DevSeedVerdict.AlreadyApplied, "No earlier variant split without a document was found.")
            : new DevSeedOutcome(
                DevSeedVerdict.Applied,
                FormattableString.Invariant($"Published {result.Documents} earlier variant split(s) as {string.Join(", ", result.DocumentNumbers)}."));
    }

    /// <summary>The parent stock screen's guarded source query.</summary>
    public ViewParentStockOperation? ParentStock { get; private set; }

    /// <summary>The guarded variant stock distribution operation.</summary>
    public DistributeVariantStockOperation? DistributeVariantStock { get; private set; }

    /// <summary>The guarded operation adjusting the remaining main stock out.</summary>
    public AdjustMainStockOut? AdjustRestOut { get; private set; }

    /// <summary>The guarded publisher of earlier variant stock splits.</summary>
    public PublishEarlierVariantSplitsOperation? PublishEarlierVariantSplits { get; private set; }

    /// <summary>The variant store.</summary>
    public IVariantStore? Variants { get; private set; }

    /// <summary>The guarded operation confirming a generated grid's combinations.</summary>
    public GenerateVariantsOperation? VariantGeneration { get; private set; }

    /// <summary>The guarded operation creating a saved family for an existing parent.</summary>
    public CreateProductFamilyOperation? ProductFamilies { get; private set; }

    /// <summary>The guarded operation saving an attribute header from Settings.</summary>
    public SaveAttributeOperation? VariantAttributes { get; private set; }

    /// <summary>The guarded operation saving a value inside an attribute.</summary>
    public SaveAttributeValueOperation? VariantAttributeValues { get; private set; }

    /// <summary>The guarded operation changing a saved family's size and colour values.</summary>
    public SaveVariantGridOperation? SaveVariantGrid { get; private set; }

    /// <summary>How long after launch the first card settlement runs.</summary>
    private static readonly TimeSpan CardSettlementFirstDelay = TimeSpan.FromSeconds(45);

    /// <summary>How often card settlement runs again.</summary>
    private static readonly TimeSpan CardSettlementEvery = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The sales commands whose work leaves the page and runs through the host (Route), papered
    /// over with the busy indicator. The page raises a command to the host only when it is here.
    /// </summary>
    public static IReadOnlySet<SalesCommand> RoutedSalesCommands { get; } = new HashSet<SalesCommand>
    {
        SalesCommand.OpenPayment,
        SalesCommand.IncreaseQuantity,
        SalesCommand.DecreaseQuantity,
        SalesCommand.ChangePrice,
        SalesCommand.ChangeQuantity,
        SalesCommand.OtherItem,
        SalesCommand.FindProduct,
        SalesCommand.ApplyDiscount,
        SalesCommand.ApplyInvoiceDiscount,
        SalesCommand.DeleteSelectedLine,
        SalesCommand.ReprintLastReceipt,
        SalesCommand.PrintUnpaidBill,
        SalesCommand.ToggleNavigation,
        SalesCommand.LockTerminal,
        SalesCommand.OpenCashDrawer,
        SalesCommand.OpenCashManagement,
        SalesCommand.SelectCustomer,
        SalesCommand.ClearSale,
        SalesCommand.HoldSale,
        SalesCommand.ChooseSalesperson,
        SalesCommand.ResumeHeldSale,
        SalesCommand.StartReturn,
        SalesCommand.ReturnWithoutReceipt,
        SalesCommand.OpenDashboard,
        SalesCommand.OpenCustomers,
        SalesCommand.OpenInventory,
        SalesCommand.OpenReports,
        SalesCommand.OpenSettings,
    };

    private static readonly TimeSpan InactivityTick = TimeSpan.FromSeconds(5);

    internal static TimeSpan ClockTickMargin { get; } = TimeSpan.FromMilliseconds(15);

    /// <summary>How long the first run of the startup schema integrity check waits.</summary>
    internal static readonly TimeSpan IntegrityFirstRunDelay = TimeSpan.FromMinutes(3);

    /// <summary>
    /// A shared empty list stands for no original payments, used when a refund has no receipt.
    /// </summary>
    private static readonly IReadOnlyList<RefundSource> NoReceiptNoPayments = [];

    /// <summary>
    /// A shared empty map stands for nothing refunded before, used when a refund has no receipt.
    /// </summary>
    private static readonly IReadOnlyDictionary<Guid, long> NoReceiptNothingRefundedBefore =
        new Dictionary<Guid, long>();

    private static readonly TimeSpan StatusStripTick = TimeSpan.FromSeconds(5);

    private static readonly TimeSpan CompletedSaleStays = TimeSpan.FromSeconds(45);

    private static readonly TimeSpan CompletedSaleStaysAfterCounter = TimeSpan.FromSeconds(3);

    private static readonly TimeSpan TestScreenStep = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan CustomerDisplayMoveSettles = TimeSpan.FromMilliseconds(750);

    private static readonly NumberedDocumentType[] TradeInDocumentTypes =
    [
        NumberedDocumentType.Quote, NumberedDocumentType.SalesOrder, NumberedDocumentType.Exchange,
    ];

    private static readonly TimeSpan TypedAddressGap = TimeSpan.FromSeconds(5);

    /// <summary>How often an open low-stock alert is recounted while it waits on the screen.</summary>
    internal static TimeSpan AlertRefreshInterval { get; } = TimeSpan.FromMinutes(5);

    /// <summary>The device's current access setup state.</summary>
    private TalroVia.Application.Onboarding.Access.AccessSetupState CurrentAccessSetupState() => AccessSetup.Current;

    private Guid? DeviceSettingsUid() => Launch.DeviceUid;

    /// <summary>The injected clock's effective time.</summary>
    private DateTimeOffset CurrentSettingsTime() => Clock.Effective;

    /// <summary>Surfaces a status text through the notifier.</summary>
    private void ReportShellStatus(object? sender, string text) => Notifier.Info(text);

    /// <summary>Updates the connectivity indicator on the UI thread.</summary>
    private void OnConnectivityChanged(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() => ComposeShell().Status[0].Update(
            StatusState.Unknown,
            Connectivity.IsOnline ? StringKeys.ConnectivityOnline : StringKeys.ConnectivityOffline,
            null));

    /// <summary>The scope a setting written from this screen lands in.</summary>
    private SettingScopeContext WriteScopeContext() => new(BranchUid, RegisterUid, Permissions.UserUid);

    /// <summary>The attributed actor for a settings write, or null when no cashier holds the screen.</summary>
    private UserActor? CurrentActor() => Permissions.UserUid is { } uid ? Permissions.BeginActionAs() : null;

    /// <summary>The effective first day of the week for this branch and register.</summary>
    private DayOfWeek EffectiveFirstDayOfWeek()
    {
        SettingScopeContext scope = new(BranchUid, RegisterUid, null);
        // The setting value is cast straight to DayOfWeek, where 0 is Sunday and 6 is Saturday.
        // The scope carries no user, so one cashier's preference does not change the week for the
        // register.
        return (DayOfWeek)(int)Settings.Effective(SettingsCatalog.FirstDayOfWeek, scope).Value;
    }

    /// <summary>The clock the periods are counted against.</summary>
    private DateTimeOffset ShellClockNow() => Clock.Effective;

    /// <summary>This register's display name, resolved from its own record.</summary>
    private string CurrentRegisterName() =>
        RegisterUid is { } uid ? Registers.Find(uid)?.Name ?? string.Empty : string.Empty;

    private DateTimeOffset NowForNewRow() => Clock.Effective;
    private IReadOnlyList<PaymentMethod> AvailablePaymentMethods() => PaymentMethods.List();

    /// <summary>A destination account's number for display, only for a reader allowed to see it.</summary>
    private string AccountNumberFor(UserActor actor, Guid uid) =>
        actor.Permissions.Has(TalroVia.Application.Security.Permissions.FinanceAccountManage)
            ? Accounts.Find(uid)?.AccountNumber ?? string.Empty : string.Empty;

    /// <summary>This branch's accounts, each mapped to its system key.</summary>
    private IReadOnlyDictionary<Guid, string> AccountSystemKeys() =>
        Accounts.ListOf(BranchUid, true).ToDictionary(account => account.Uid, account => account.SystemKey);

    /// <summary>The shop's today, counted on its own wall clock.</summary>
    private DateOnly ShopToday() => BusinessCalendar().DayOf(Clock.Effective);

    private DateTimeOffset ShopNow() => Clock.Effective;

    /// <summary>The business day held for a stored instant.</summary>
    private DateOnly ShopDayOf(DateTimeOffset instant) => BusinessCalendar().DayOf(instant);

    /// <summary>Whether the shell can navigate to the target.</summary>
    private bool AccessAllows(NavigationDestination target) => ComposeShell().CanNavigateTo(target);

    /// <summary>Navigates the shell to the target.</summary>
    private void OpenAccessSetup(NavigationDestination target) => ComposeShell().NavigateTo(target);

    /// <summary>The branch's role.</summary>
    private Task<BranchRole> LoadBranchRoleAsync(CancellationToken token) => BranchRole.CurrentAsync(token);
}
