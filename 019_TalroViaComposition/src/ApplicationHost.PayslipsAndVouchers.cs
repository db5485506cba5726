/*
 * Composes the staff-pay, commission, stock-count and store-credit voucher parts of the
 * application host, wiring operations to the shared writer, audit log, branch and register
 * identities, and answering the reads that pages need. Each read checks for a signed-in user and
 * the required permission before it invokes a guarded operation. When a check or the operation's
 * verdict falls short, the read returns null or an empty string instead of throwing. Payslip
 * routing keeps a pending payslip uid in a field that RouteToPayslip sets and TakePendingPayslip
 * clears once it is read. Voucher printing builds a receipt whose totals are all zero and which
 * carries the voucher face and a signed QR payload, hands it to the completion-document pipeline,
 * and turns the outcome into localised text.
 */
using System.Threading;
using Avalonia.Controls;
using Avalonia.Platform;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Printing;
using TalroVia.Application.Reporting;
using TalroVia.Application.SalespersonCommission;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Documents;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Domain.Customers;
using TalroVia.Persistence.Customers;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.SalespersonCommission;
using TalroVia.Presentation.Features.SalespersonCommission;
using TalroVia.Presentation.Features.StaffPay;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Yields the payslips and standing totals for the given date range, or null when no user is
    /// signed in, the user lacks PayView, or the register read fails.
    /// </summary>
    private Task<ExpensePayslips?> ReadExpensePayslipsAsync(
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken)
    {
        // The token goes both to Task.Run and to the register call, so cancellation can stop the
        // work before it starts or while the register is read.
        return Task.Run(
            async () =>
            {
                // BeginActionAs is reached only after this check confirms a signed-in user.
                if (Permissions.UserUid is null) { return null; }
                UserActor actor = Permissions.BeginActionAs();
                if (!actor.Permissions.Has(TalroVia.Application.Security.Permissions.PayView)) { return null; }

                // At most 100 payslips are requested for the range.
                GuardedOutcome<PayView<PayRegister>> read =
                    await StaffPayDocuments.Register.InvokeAsync(
                            actor,
                            new PayRegisterQuery(null, from, to, Limit: 100),
                            cancellationToken)
                        .ConfigureAwait(false);
                // Both layers must succeed: the guard must have executed the operation, and the
                // operation must report Read with a non-null register. Otherwise the whole result
                // is null, never partial rows.
                if (read.Verdict is not GuardVerdict.Executed ||
                    read.Result is not { Verdict: PayReadVerdict.Read, Value: { } payRegister })
                {
                    return null;
                }

                (int days, Money total) = StaffPayMoney.StandingPayslipTotals(from, to);

                // The rows keep only payslips that still stand. The days and total come from
                // StandingPayslipTotals for the same range and are not summed from these rows.
                IReadOnlyList<ExpensePayslip> rows =
                [
                    .. payRegister.Payslips
                        .Where(payslip => payslip.Stands)
                        .Select(payslip => new ExpensePayslip(
                            payslip.DocumentNumber,
                            payslip.StaffName,
                            payslip.From,
                            payslip.To,
                            payslip.MadeAt,
                            payslip.Net,
                            payslip.Uid)),
                ];
                // A range with no standing payslips still returns a non-null result with an empty
                // row list.
                return new ExpensePayslips(rows, days, total);
            },
            cancellationToken);
    }

    // The three report operations share one runner, one finance query and one branch-role source.
    private StaffPayReportRunner BuildStaffPayReportRunner()
    {
        // A local function is used so that each operation reads RegisterUid when it runs, not the
        // value it had when the runner was built.
        Guid? CurrentRegister() => RegisterUid;

        StaffPayServices services = StaffPay.Services;
        SqliteFinancialStatementQuery finance = new(writer);
        // The role is fetched through a delegate, so each report asks for the current branch role
        // at call time.
        BranchRoleSource branchRoles = new(token => BranchRole.CurrentAsync(token));
        // The attendance operation gets no money service, finance query or currency. The
        // pay-register and advances operations get all three alongside the same audit, branch,
        // register and role sources.
        return new StaffPayReportRunner(
            new ViewAttendanceSummaryReportOperation(
                services,
                Audit,
                BranchUid,
                CurrentRegister,
                branchRoles),
            new ViewPayRegisterReportOperation(
                services,
                StaffPayMoney,
                finance,
                BaseCurrency,
                Audit,
                BranchUid,
                CurrentRegister,
                branchRoles),
            new ViewAdvancesAndLoansReportOperation(
                services,
                StaffPayMoney,
                finance,
                BaseCurrency,
                Audit,
                BranchUid,
                CurrentRegister,
                branchRoles));
    }

    /// <summary>
    /// Assigns a newly built commission page view model through the ref parameter. The commission
    /// reader shares the host's writer and currency and applies CommissionHoldDays.
    /// </summary>
    private void ComposeCommissionSurface(ref IPayPageSurface surface)
    {
        // CommissionHoldDays is passed to the reader along with the writer and base currency.
        ICommissionOverviewReader reader = new SqliteCommissionOverviewReader(
            writer,
            BaseCurrency,
            CommissionHoldDays);
        BranchRoleSource branchRoles = new(token => BranchRole.CurrentAsync(token));
        // A person counts as on pay when the staff-pay profiles report at least one standing
        // basis. The today delegates map Clock.Effective through the business calendar each time
        // they are called.
        CommissionPageServices services = new(
            new ViewCommissionOperation(
                reader,
                Users,
                isOnPay: person => StaffPay.Services.Profiles.StandingBases(person).Count > 0,
                today: () => BusinessCalendar().DayOf(Clock.Effective),
                currency: BaseCurrency,
                Audit,
                BranchUid,
                registerUid: () => RegisterUid,
                branchRoles),
            new ViewCommissionEntriesOperation(
                reader,
                Users,
                Audit,
                BranchUid,
                registerUid: () => RegisterUid,
                branchRoles),
            Permissions,
            InterfaceLanguages,
            FormatterNow(),
            Today: () => BusinessCalendar().DayOf(Clock.Effective),
            FirstDayOfWeek: () => FirstDayOfWeek());
        // The ref parameter is always overwritten, whatever value it held on entry.
        surface = new CommissionPageViewModel(services);
    }

    /// <summary>
    /// Gathers the staff-pay document operations and attendance actions into page services. Each
    /// call builds a new commission surface, and Sharing stays null when no payslip-sharing
    /// operation is available.
    /// </summary>
    internal StaffPayPageServices BuildStaffPayPageServices()
    {
        StaffPayDocuments documents = StaffPayDocuments;
        var attendance = StaffPay;
        StaffPayPageServices services = new(
            documents.List,
            documents.Estimate,
            documents.Payslip,
            documents.Register,
            documents.MakeAndPay,
            documents.PayAll,
            documents.PayLater,
            documents.Void,
            documents.Advance,
            documents.Loan,
            documents.Repay,
            documents.Instalment,
            documents.WriteOffs,
            documents.Opening,
            attendance.Day,
            attendance.SetTimes,
            new StaffPayPageSources(this),
            Permissions,
            Permissions,
            InterfaceLanguages,
            FormatterNow(),
            BaseCurrency,
            Today: () => BusinessCalendar().DayOf(Clock.Effective),
            NewKey: Ids.NewId,
            FirstDayOfWeek: () => FirstDayOfWeek(),
            FinalPay: documents.FinalPay,
            OpeningState: documents.OpeningState)
        {
            Notifier = Notifier,
            CommissionSurface = this.ComposeCommissionSurfaceOnce(),
            Sharing = documents.SharePayslip is { } sharePayslip
                ? new(
                    sharePayslip,
                    (phone, message) => PayslipWhatsApp.OpenAsync(() => MainWindow(), phone, message),
                    () => PrintedBusinessNameOf(BusinessProfiles.Read()))
                : null,
        };
        // The result carries the notifier, the commission surface and the optional sharing set
        // through the object initialiser.
        return services;
    }

    /// <summary>
    /// Adapts the ref-based composer to a return value. The null-forgiving return relies on
    /// ComposeCommissionSurface always assigning the surface.
    /// </summary>
    private IPayPageSurface ComposeCommissionSurfaceOnce()
    {
        IPayPageSurface? surface = null;
        this.ComposeCommissionSurface(ref surface);
        return surface!;
    }

    /// <summary>The reach for opening one payslip in the staff register.</summary>
    public PayslipRoute StaffPayslipRoute =>
        new(
            CanOpen: () => ComposeShell().CanNavigateTo(NavigationDestination.StaffPay),
            Open: uid => RouteToPayslip(uid));

    /// <summary>Opens the staff register on one named payslip. Returns whether the open happened;
    /// when the shell does not open the register, the pending route is cleared.</summary>
    public bool RouteToPayslip(Guid payslipUid)
    {
        // The uid is stored before navigating, so it is already in place if the opening of the
        // register reads it.
        this.pendingPayslip = payslipUid;
        if (ComposeShell().NavigateTo(NavigationDestination.StaffPay))
        {
            // A successful navigation leaves the uid pending for whoever takes it next.
            return true;
        }

        // When the shell refuses to navigate, the uid is dropped so a later unrelated opening does
        // not land on this payslip.
        this.pendingPayslip = null;
        return false;
    }

    /// <summary>Hands over the route, clearing it -- the once-built services factory reads
    /// it at the opening it serves, so no later opening reopens on the same payslip.</summary>
    private Guid? TakePendingPayslip()
    {
        // Read-then-clear: the first call after a route gets the uid, and any later call gets null
        // until RouteToPayslip runs again.
        Guid? uid = this.pendingPayslip;
        this.pendingPayslip = null;
        return uid;
    }

    /// <summary>Composes the staff-file window's services -- the shared register services
    /// joined by the archive action.</summary>
    public StaffStatementServices BuildStaffStatementServices(StaffMemberAdministration administration)
    {
        // A null administration throws before any services are built.
        ArgumentNullException.ThrowIfNull(administration);

        StaffPayDocuments documents = StaffPayDocuments;
        // The archive delegate forwards straight to the given administration. The actor delegate
        // yields null when no user is signed in. Each statement window gets its own freshly
        // composed page services.
        return new StaffStatementServices(
            documents.Statement,
            documents.Estimate,
            documents.Register,
            StaffPay.PaySetup,
            (actor, uid, why, lastDay, token) => administration.ArchiveAsync(actor, uid, why, lastDay, token),
            this.BuildStaffPayPageServices(),
            () => Permissions.UserUid is { } uid ? Permissions.BeginActionAs() : null,
            InterfaceLanguages,
            FormatterNow(),
            BaseCurrency,
            Today: () => BusinessCalendar().DayOf(Clock.Effective),
            NewKey: () => Ids.NewId())
        {
            // Shares the same route object shape as StaffPayslipRoute, so opening a payslip from a
            // statement goes through RouteToPayslip.
            PayslipRoute = StaffPayslipRoute,
        };
    }

    /// <summary>
    /// These operation properties start as null! and hold null until assigned through their private
    /// setters.
    /// </summary>
    public IStockCountStore StockCounts { get; private set; } = null!;

    public OpenStockCountOperation OpenStockCount { get; private set; } = null!;
    public ApplyStockCountOperation ApplyStockCount { get; private set; } = null!;

    public FinishCountingOperation FinishCounting { get; private set; } = null!;
    public RecountOperation Recount { get; private set; } = null!;
    public MarkCountReviewedOperation MarkCountReviewed { get; private set; } = null!;
    public CancelStockCountOperation CancelStockCount { get; private set; } = null!;

    public CountEntryRouter CountEntry { get; private set; } = null!;
    public SectionCountOperation SectionCount { get; private set; } = null!;
    public AssignCounterOperation AssignCounter { get; private set; } = null!;
    public ExportCountSheetOperation ExportCountSheet { get; private set; } = null!;
    public ImportCountSheetOperation ImportCountSheet { get; private set; } = null!;

    /// <summary>
    /// Used by NewCountAccuracyCard, which captures it when each card is built.
    /// </summary>
    public ViewCountAccuracyOperation CountAccuracy { get; private set; } = null!;

    /// <summary>A fresh count-accuracy card per invocation.</summary>
    private CountAccuracyCardViewModel NewCountAccuracyCard() =>
        new(
            InterfaceLanguages,
            FormatterNow(),
            CountAccuracy,
            locationName: uid => Locations.Find(uid)?.Name ?? string.Empty,
            counterName: uid => Users.Find(uid)?.DisplayName ?? string.Empty,
            actor: () => Permissions.UserUid is { } uid ? Permissions.BeginActionAs() : null,
            today: () => BusinessCalendar().DayOf(Clock.Effective));

    /// <summary>
    /// Built on first access and cached in viewStoreCreditOwed, with the reader cached in its own
    /// field. RegisterUid is passed as a value, so the operation keeps the register identity
    /// current at first access.
    /// </summary>
    public ViewStoreCreditOwedOperation ViewStoreCreditOwed =>
        this.viewStoreCreditOwed ??= new(
            this.storeCreditOwedReader ??= new SqliteStoreCreditOwedReader(this.writer, this.BaseCurrency, this.Clock),
            this.Audit,
            this.BranchUid,
            this.RegisterUid);

    /// <summary>One pre-formatted line for the expenses summary, or nothing. There is no figure
    /// without the balance permission, and none while store credit is off and nothing is owed.</summary>
    private string StoreCreditLiabilityLineNow()
    {
        // With no signed-in user, no liability line is shown.
        if (this.Permissions.UserUid is null)
        {
            return string.Empty;
        }

        UserActor actor = this.Permissions.BeginActionAs();
        if (!actor.Permissions.Has(TalroVia.Application.Security.Permissions.CustomerViewBalance))
        {
            return string.Empty;
        }

        // Blocks the calling thread until the report is ready, with no cancellation token.
        GuardedOutcome<StoreCreditOwedReport> outcome = this.ViewStoreCreditOwed
            .InvokeAsync(actor, true, default)
            .GetAwaiter().GetResult();
        // A guard that did not execute, or a missing report, gives an empty line, not an error.
        if (outcome.Verdict is not GuardVerdict.Executed || outcome.Result is not { } report)
        {
            return string.Empty;
        }

        // The line is hidden only when store credit is switched off and nothing is owed. If store
        // credit is off but 12.50 is still owed, the line still shows.
        if (!RefundPolicySource.Current.AllowStoreCredit && report.OwedInTotal.ScaledUnits == 0)
        {
            return string.Empty;
        }

        ValueFormatter formatter = this.FormatterNow();
        // The keys are compared ordinally, so the placeholder names in the localised strings must
        // match exactly.
        Dictionary<string, string> arguments = new(StringComparer.Ordinal)
        {
            ["amount"] = formatter.Amount(report.OwedInTotal),
            ["count"] = formatter.Count(report.Customers),
            ["expired"] = formatter.Amount(report.ExpiredInTotal),
        };
        // The expired variant is chosen whenever any expired credit exists, and the customer count
        // picks the plural form, for example one customer against three.
        return InterfaceLanguages.Plural(
            report.ExpiredInTotal.ScaledUnits > 0
                ? MoneyStoreCreditStringKeys.LiabilityExpired
                : MoneyStoreCreditStringKeys.Liability,
            report.Customers,
            arguments);
    }

    private void OpenReturnsSetting()
    {
        // The navigation result is ignored; if the shell refuses, nothing else happens.
        this.ComposeShell().NavigateTo(NavigationDestination.SetupReturns);
    }

    /// <summary>
    /// Async counterpart for callers that already hold an actor. It skips the store-credit policy
    /// check and returns only the owed total and customer count.
    /// </summary>
    private async Task<StoreCreditOwedFigures?> ReadStoreCreditOwedFiguresAsync(
        UserActor actor,
        CancellationToken cancellationToken)
    {
        // No permission, no figure.
        if (!actor.Permissions.Has(TalroVia.Application.Security.Permissions.CustomerViewBalance))
        {
            return null;
        }

        // The caller's token flows into the report read, unlike the blocking line builder.
        GuardedOutcome<StoreCreditOwedReport> outcome = await this.ViewStoreCreditOwed
            .InvokeAsync(actor, true, cancellationToken).ConfigureAwait(false);
        return outcome.Verdict is not GuardVerdict.Executed || outcome.Result is not { } report
            ? null
            : new StoreCreditOwedFigures(
                report.OwedInTotal,
                report.Customers);
    }

    // The product's mark, the same at every station. Memoised: one read per launch; the guard
    // keeps the print path unconditional.
    private InvoiceLogo? BrarivanLogo()
    {
        // The flag is set before loading, so a failed load is not retried and the logo stays null
        // for the rest of the launch.
        if (brarivanLogoRead)
        {
            return brarivanLogo;
        }

        brarivanLogoRead = true;
        try
        {
            using Stream asset = AssetLoader.Open(
                new Uri("avares://TalroVia.Presentation/Assets/Brand/light/logo-full@2x.png"));
            using MemoryStream copy = new();
            // The asset is copied into memory because the decoder takes a byte array.
            asset.CopyTo(copy);

            brarivanLogo = InvoiceImageRenderer.DecodeLogo(
                copy.ToArray());
        }
        catch (Exception exception) when (exception is IOException or ArgumentException)
        {
            brarivanLogo = null;
        }

        return brarivanLogo;
    }

    /// <summary>
    /// Sorts a scanned string into not-a-scan, another shop's voucher, this shop's voucher or
    /// unverified. It checks the code against the business reference and every key that
    /// ReceiptQrKeys.All returns.
    /// </summary>
    private VoucherScan ScanVoucherCode(string scanned)
    {
        if (!StoreCreditVoucherCode.Looks(scanned))
        {
            return new VoucherScan(VoucherScanKind.NotAScan, string.Empty);
        }

        string reference = ReceiptReferenceOf(PrintedBusinessNameOf(this.BusinessProfiles.Read()));
        // An empty business reference cannot verify anything, so it is treated as malformed and
        // ends as NotVerified.
        ReceiptQrVerification check = reference.Length == 0
            ? new(ReceiptQrVerdict.Malformed, null)
            : StoreCreditVoucherCode.Verify(scanned, reference, ReceiptQrKeys.All());
        // A Verified verdict with no payload falls through to NotVerified, so a ThisShop result
        // always has a business number.
        VoucherScan scan = check.Verdict switch
        {
            ReceiptQrVerdict.OtherBusiness => new(VoucherScanKind.OtherShop, Number: string.Empty),
            ReceiptQrVerdict.Verified when check.Payload is { } payload =>
                new(VoucherScanKind.ThisShop, payload.BusinessNumber),
            _ => new VoucherScan(VoucherScanKind.NotVerified, Number: string.Empty),
        };
        return scan;
    }

    /// <summary>
    /// An empty uid, an unknown customer and a walk-in all give the same blank holder, with an
    /// empty uid, name and phone.
    /// </summary>
    private VoucherHolder HolderOfVoucher(Guid uid)
    {
        // Walk-in or unknown -> there is no one to put on a list.
        if (uid == Guid.Empty)
        {
            return new VoucherHolder(Guid.Empty, string.Empty, string.Empty);
        }

        Customer? customer = this.Customers.Find(uid);
        return customer is null || customer.IsWalkIn
            ? new VoucherHolder(Guid.Empty, string.Empty, string.Empty)
            : new VoucherHolder(
                customer.Uid,
                customer.Name,
                customer.PrimaryPhone?.Typed ?? string.Empty);
    }

    /// <summary>Named customers in current-culture order, walk-in excluded.</summary>
    private IReadOnlyList<VoucherHolder> VoucherHolders() =>
    [
        .. this.Customers.List(string.Empty, false, 1000)
            .Where(customer => !customer.IsWalkIn && customer.Name.Length > 0)
            .OrderBy(customer => customer.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(customer => new VoucherHolder(
                customer.Uid,
                customer.Name,
                customer.PrimaryPhone?.Typed ?? string.Empty)),
    ];

    /// <summary>
    /// Gives an empty payload when there is no business reference, the voucher number is empty or
    /// contains an asterisk. Otherwise it encodes the reference, number, issue day and issued
    /// amount in scaled units with the current key.
    /// </summary>
    private string VoucherQrPayload(StoreCreditVoucher voucher)
    {
        string reference = ReceiptReferenceOf(PrintedBusinessNameOf(this.BusinessProfiles.Read()));
        ReceiptQrKey? key = reference.Length == 0 || voucher.Number.Length == 0 || voucher.Number.Contains('*', StringComparison.Ordinal)
            ? null
            : ReceiptQrKeys.Current();
        return key is null
            ? string.Empty
            : StoreCreditVoucherCode.Encode(
                reference,
                voucher.Number,
                voucher.IssuedOn,
                voucher.Issued.ScaledUnits,
                key);
    }

    // The printed face. The expiry day is the day of the last tick before the voucher lapses.
    private FinalisedDocumentReceipt VoucherReceipt(StoreCreditVoucher voucher, VoucherHolder holder)
    {
        // Every total is zero, rounded half-even at the currency's decimal places, so the receipt
        // shows no sale figures. The amounts appear only on the voucher face.
        Currency currency = voucher.Issued.Currency;
        Money zero = Money.Zero(currency);
        DocumentTotals totals = DocumentTotals.FromStored(
            zero,
            zero,
            zero,
            zero,
            zero,
            zero,
            zero,
            RoundingMode.HalfEven,
            currency.DecimalPlaces);
        // One tick is taken off the expiry instant so that a lapse at exactly business midnight
        // starting the 11th prints as the 10th, the last day the voucher is still good.
        DateOnly? expires = voucher.ExpiresAtUtc is { } until
            ? this.BusinessCalendar().DayOf(until.AddTicks(-1))
            : null;
        // The receipt has no lines and no payments; the issue time and business reference are set
        // from the business calendar and profile.
        return new FinalisedDocumentReceipt(
            voucher.IssueUid,
            NumberedDocumentType.StoreCreditNote,
            voucher.Number,
            voucher.IssuedOn,
            totals,
            [],
            [])
        {
            IssuedAt = this.BusinessCalendar().TimeZone.ToBusinessLocal(voucher.IssuedAtUtc),
            BusinessReference = ReceiptReferenceOf(PrintedBusinessNameOf(this.BusinessProfiles.Read())),
            Voucher = new FinalisedStoreCreditVoucher(
                holder.Name,
                holder.Phone,
                voucher.Left,
                expires,
                this.VoucherQrPayload(voucher)),
        };
    }

    /// <summary>
    /// Builds the receipt on a pool thread, then resumes on the caller's context to produce the
    /// document and look up the localised result text.
    /// </summary>
    private async Task<string> PrintVoucherAsync(StoreCreditVoucher voucher, VoucherHolder holder)
    {
        FinalisedDocumentReceipt receipt = await Task.Run(
                () => this.VoucherReceipt(voucher, holder))
            .ConfigureAwait(true);
        // The outcome's TargetName is used only when the document is done, to name the printer in
        // the message.
        CompletionDocumentResult outcome = await this.completionDocuments
            .ProduceAsync(CompletionDestination.Receipt, receipt)
            .ConfigureAwait(true);

        // Any outcome other than done or no printer is reported as a print failure.
        return outcome.Outcome switch
        {
            CompletionDocumentOutcome.Done => InterfaceLanguages.Text(
                StoreCreditVouchersStringKeys.Printed,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["printer"] = outcome.TargetName,
                }),
            CompletionDocumentOutcome.NoPrinter => InterfaceLanguages.Text(
                StoreCreditVouchersStringKeys.NoPrinter),
            _ => InterfaceLanguages.Text(StoreCreditVouchersStringKeys.PrintFailed),
        };
    }
}
