using System.Collections.Concurrent;
using Avalonia.Controls;
using AvaloniaApp = Avalonia.Application;
using TalroVia.Adapters.Updates;
using TalroVia.Application;
using TalroVia.Application.Backup;
using TalroVia.Application.Catalog;
using TalroVia.Application.Tax;
using TalroVia.Core.Quantities;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Network;
using TalroVia.Application.Payments;
using TalroVia.Application.Printing;
using TalroVia.Application.Procurement;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Application.Sales;
using TalroVia.Application.Settings;
using TalroVia.Application.Sync;
using TalroVia.Application.Updates;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Localisation;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Licensing;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Security;
using TalroVia.Domain.Tax;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Backup;
using TalroVia.Persistence.Backup.DataPurge;
using TalroVia.Persistence.Customers;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Licensing;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Migrations;
using TalroVia.Persistence.Reporting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Reporting;
using TalroVia.Sync;
using TalroVia.Core.Documents;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Payments;
namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    Task<CompletionDocumentResult> OpenSampleInvoiceAsync(SettingScopeContext scope, InvoiceMetrics metrics,
        bool? showLogo)
    {
        // Without a signed-in user the sample is never composed. The caller gets a Failed result
        // with empty text and every flag false, the same shape as the failure returned from the
        // catch below.
        if (Permissions.UserUid is null)
            return Task.FromResult(new CompletionDocumentResult(CompletionDocumentOutcome.Failed, string.Empty, false, false, false));
        try
        {
            var (receipt, buyer) = SampleInvoice(scope);
            var document = ComposeInvoice(scope, receipt,
                InterfaceLanguages.Text(SetupInvoiceStringKeys.SampleBand), metrics, showLogo, sampleBuyer: buyer);
            return completionDocuments.OpenSampleInvoiceAsync(document);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return Task.FromResult(new CompletionDocumentResult(CompletionDocumentOutcome.Failed, string.Empty, false, false, false));
        }
    }

    (FinalisedDocumentReceipt Receipt, InvoiceBuyer Buyer) SampleInvoice(SettingScopeContext scope)
    {
        Currency currency = this.BaseCurrency;
        var piece = Unit.CreateBase("pc", 0);
        var kilogram = Unit.CreateBase("kg", 0);
        bool mobile = ReceiptContents.FromBusinessType(BusinessTypes.Parse(BusinessProfiles.Read()?.Sector))
            == ReceiptContent.Mobile;
        // A retail sample and a mobile sample, shaped as the real lists are: the device lines carry an IMEI each, the
        // accessory lines none.
        var (lines, taxInfo) = mobile
            ? (new[]
            {
                Line(ReceiptDesignPrintingKeys.SampleItemPhone, 1, 54999m, piece, "MOB-SAM-A15-128",
                    "356938035643791", 12),
                Line(ReceiptDesignPrintingKeys.SampleItemProtector, 1, 800m, piece, "ACC-GLS-A15"),
            }, new[] { Tax(54999m), Tax(800m) })
            : (new[]
        {
            Line(ReceiptDesignPrintingKeys.SampleItemMilk, 6, 235m, piece, "MILK-MP-1L"),
            Line(ReceiptDesignPrintingKeys.SampleItemTea, 10, 616m, piece, "TEA-TPL-475"),
            Line(ReceiptDesignPrintingKeys.SampleItemRice, 25, 285m, kilogram, "RICE-BSM-SK"),
        }, new[]
        {
            Tax(1410m, 18m, 1194.90m, 215.10m),
            Tax(6160m, 18m, 5220.30m, 939.70m),
            Tax(7125m),
        });
        // A taxed line prints its amount before tax at the price on that footing, so the lines add up to the Subtotal.
        lines = [.. lines.Select((line, index) => taxInfo[index].Item2 is [var fact]
            ? line with { UnitPrice = FinalisedReceiptLine.PriceOf(line.UnitPrice, line.Quantity, fact.Base), LineTotal = fact.Base }
            : line)];
        // Each tax entry's first value is the gross line amount, tax included. In the retail
        // sample that is 1410 + 6160 + 7125 = 14695.
        Money netSum = taxInfo.Aggregate(Money.Zero(currency), (sum, line) => sum + line.Item1);
        // Only lines that carry tax facts add tax. In the retail sample that is 215.10 + 939.70 =
        // 1154.80, while the rice line contributes none.
        Money taxSum = taxInfo.SelectMany(line => line.Item2).Aggregate(Money.Zero(currency), (sum, fact) => sum + fact.Tax);
        // The totals take the net before tax, so gross minus tax. In the retail sample that is
        // 14695 − 1154.80 = 13540.20. RoundingMode.None keeps the sample exact.
        var totals = DocumentTotals.Compute(netSum - taxSum, taxSum, RoundingMode.None);
        DateTimeOffset now = Clock.Effective;
        // The mobile payments split the gross 55799 (54999 + 800) into 20000 cash and 35799 card,
        // so the sample settles in full. The retail sample carries no payment.
        List<FinalisedReceiptPayment> payments = mobile
            ? [new FinalisedReceiptPayment("cash",
                InterfaceLanguages.Text(SetupInvoiceStringKeys.SamplePayment),
                Money.Parse(20_000m, currency), false, false),
            new FinalisedReceiptPayment("card", InterfaceLanguages.Text(SetupInvoiceStringKeys.SampleCard),
                Money.Parse(35_799m, currency), false, false)]
            : [];
        // Trade-ins are derived from the sample lines, the business country and the payments
        // already chosen. For that reason they are built after the payments list.
        var tradeIns = SampleTradeIns(
            lines, Settings.Effective(SettingsCatalog.BusinessCountry, scope).Value,
            currency, payments,
            InterfaceLanguages.Text(ReceiptDesignPrintingKeys.SampleItemTradeIn),
            InterfaceLanguages.Text(ReceiptDesignPrintingKeys.SampleTradeInNote));
        // The sample receipt uses an empty Guid and a localised sample number, so it is never a
        // numbered, stored document.
        var receipt = new FinalisedDocumentReceipt(Guid.Empty, NumberedDocumentType.Receipt,
            InterfaceLanguages.Text(ReceiptDesignPrintingKeys.SampleItemNumber), DateOnly.FromDateTime(now.LocalDateTime),
            totals, lines, payments)
        {
            TradeIns = tradeIns,
            CustomerDisplayName = InterfaceLanguages.Text(mobile
                ? SetupInvoiceStringKeys.SampleCustomerMobile
                : SetupInvoiceStringKeys.SampleCustomer),
            IssuedAt = now,
            AmountTendered = mobile ? totals.Total : null,
            Outstanding = mobile ? null : totals.Total,
            TaxByRate = taxInfo.Any(line => line.Item2.Count > 0)
                ? TaxByRateBreakdown.Group(taxInfo, taxSum)
                : null,
        };
        // The retail buyer carries a tax number and the mobile buyer an empty one. The printed
        // buyer block therefore differs between the two samples.
        var buyer = mobile
            ? new InvoiceBuyer("0321 5550194", InterfaceLanguages.Text(SetupInvoiceStringKeys.SampleAddressMobile), string.Empty)
            : new InvoiceBuyer("0321 5550147",
                InterfaceLanguages.Text(SetupInvoiceStringKeys.SampleAddress), "7712045-6");
        return (receipt, buyer);

        FinalisedReceiptLine Line(ResourceKey name, int quantity, decimal price, Unit unit, string sku,
            string serial = "", int? warranty = null)
            => SampleReceiptLine(name, quantity, price, unit, sku, currency, serial, warranty);

        // A line given only its gross amount carries no tax facts.
        (Money, IReadOnlyList<SaleLineTaxFact>) Tax(decimal gross, decimal rate = 0m, decimal taxable = 0m,
            decimal tax = 0m)
            => rate == 0m
                ? (SampleMoney(gross, currency), Array.Empty<SaleLineTaxFact>())
                : SampleTaxedAmount(gross, rate, taxable, tax, currency);
    }

    /// <summary>
    /// The automatic alert's whole-branch snapshot. The encrypted-device LAN guard runs for it as it
    /// does for a manual one; the completion sentence and the inaccessible message travel back to the Day View.
    /// </summary>
    async Task<bool> TakeAlertBackupAsync(CancellationToken cancellationToken)
    {
        // The action as the signed-in cashier or owner: the acting user, the sticky device, the
        // location producer. An alert only goes out post-login, so the user is always present here.
        if (Permissions.BeginActionAs() is not { } actor)
            return false;
        // GetDirectoryName returns null for a root path. In that case the datastore is treated as
        // local and the cadence check decides.
        var datastoreDirectory = Path.GetDirectoryName(this.DatastorePath);
        var acrossNetwork = datastoreDirectory is not null && DataLocation.IsNetworkLocation(datastoreDirectory);
        bool handled = false;
        try
        {
            // A backup is taken only when the datastore's folder is a network location, or when
            // the schedule says one is due. Otherwise nothing runs and the alert stays unhandled.
            if (acrossNetwork || BackupSchedule.IsDue())
            {
                var outcome = await TakeBackup.InvokeAsync(actor, new BackupRequest(BackupTrigger.Manual), cancellationToken)
                    .ConfigureAwait(true);
                handled = outcome.Verdict == GuardVerdict.Executed
                    && outcome.Result?.Outcome is BackupOutcome.Verified or BackupOutcome.Unchecked;
            }
        }
        catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException)
        {
            // Any failure other than cancellation or out-of-memory leaves the alert unhandled
            // rather than thrown. Cancellation still propagates, so the alerts are then left untouched.
            handled = false;
        }

        // The Day View's alerts are read again, so the backup alert reflects what was taken.
        this.ComposeShell().RequestAlertsRefresh();
        return handled;
    }

    public TakeBackupOperation TakeBackup { get; private set; }
    public ScheduledBackup BackupSchedule { get; private set; }
    public RestoreFromBackupOperation RestoreDatastore { get; private set; }
    public ChangeBackupFolderOperation ChangeBackupFolder { get; private set; }

    public SqliteHistoryPurgeStore HistoryPurgeStore { get; private set; }
    public PreviewHistoryPurgeOperation PreviewHistoryPurge { get; private set; }
    public PurgeHistoryOperation PurgeHistory { get; private set; }

    /// <summary>Post-purge live-surface sweep: pages' cached rows and the Day View alert cache read pre-purge.</summary>
    void AfterHistoryPurge()
    {
        // Cached page rows were read before the purge, so the pages are cleared before the Day
        // View alerts are refreshed.
        this.ClearPages();
        this.ComposeShell().RequestAlertsRefresh();
        // The pruned journal's ledger entries left with it: one mandatory sweep brings the verdict
        // back in line.
        _ = Task.Run(() => this.booksCheck.Run(BooksCheckTrigger.OnDemand));
    }

    /// <summary>
    /// Restore's open preview: decode-only, and an artifact that carries a schema number out of this
    /// version's reach says so plainly — migrations only run forward over verified data, not in reverse. A family no
    /// migration reaches on either side stays readable.
    /// </summary>
    RestorePreviewInfo? ReadRestorePreview(string artifactPath)
    {
        // The guard is checked before anything is decoded. An artifact it refuses never reaches
        // Preview or the snapshot verifier.
        if (new PracticeArtifactGuard(() => Permissions.UserUid is not null, () => Location.BackupFolder).Refuses(artifactPath))
            return RestorePreviewInfo.Refused(RestoreRefusal.PracticeData);
        var preview = DatastoreRestore.Preview(this.DatastorePath, artifactPath);
        if (!preview.Readable)
            return RestorePreviewInfo.Refused(RestoreRefusal.Unreadable);
        // The newest schema this build knows is the highest migration version. An artifact above
        // it can only be refused, because migrations run forward only.
        var latestSchema = P0Migrations.All().Max(migration => migration.Version);
        // The snapshot's own schema version: a database file you copy by hand cannot say what
        // version it holds, but an encrypted snapshot announces it before anyone decrypts — read from the one seat
        // the snapshot verifier reads, without unlocking.
        var verification = SnapshotVerification.Verify(artifactPath, latestSchema);
        // Refusal precedence: a verified snapshot is accepted. An unverified one is NewerVersion
        // only when its announced schema exceeds the newest known one, and NotVerified otherwise. The
        // sales and product counts are passed through in every case.
        return new RestorePreviewInfo(
            verification.Verified ? RestoreRefusal.None
            : verification.SchemaVersion > latestSchema ? RestoreRefusal.NewerVersion
            : RestoreRefusal.NotVerified,
            preview.ArtifactSales,
            preview.ArtifactProducts, preview.LiveSales, preview.LiveProducts, preview.ArtifactTakenOn);
    }

    /// <summary>The Day View backup watcher's probe: is the configured folder there, and what does its volume have left.</summary>
    BackupTargetProbe ProbeBackupFolder()
    {
        try
        {
            bool exists = Directory.Exists(this.BackupFolder);
            string? root = Path.GetPathRoot(Path.GetFullPath(this.BackupFolder));
            bool onSystemDrive = BackupFolderChoice.IsOnSystemDrive(this.BackupFolder);
            // When the volume root cannot be resolved or does not exist, the folder is reported
            // absent and no free-space figure is given. DriveInfo is only built for an existing
            // root.
            if (root is null || !Directory.Exists(root))
                return new BackupTargetProbe(false, null, onSystemDrive);
            return new BackupTargetProbe(exists, new DriveInfo(root).AvailableFreeSpace, onSystemDrive);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // If probing the folder throws an I/O, access or argument error, the watcher gets
            // "present, free space unknown" rather than "missing". The system-drive flag is still
            // evaluated on its own.
            return new BackupTargetProbe(true, null, BackupFolderChoice.IsOnSystemDrive(this.BackupFolder));
        }
    }

    public BatchAdministration Batches { get; private set; }

    /// <summary>Batches-cut-off seat for Find Consignments and Trace a Batch.</summary>
    public IBatchWriter BatchWriter { get; private set; }
    internal IBatchTraceStore BatchTraces { get; private set; }

    public FindConsignmentsOperation FindConsignments { get; private set; }
    public TraceBatchOperation TraceBatch { get; private set; }

    /// <summary>One batch trace card's wiring: the sales-reporting visibility seat, names resolved from the
    /// cached caches (the report's own journey), the user's preferences for defaults and the name prompt.</summary>
    BatchTraceCardViewModel NewBatchTraceCard()
        => new(this.InterfaceLanguages, this.FormatterNow(), this.FindConsignments, this.TraceBatch, DisplayNameOf,
            () => this.Permissions.UserUid is null ? null : this.Permissions.BeginActionAs());

    string RestoredLotSentence(RestoredLotNotice notice)
    {
        // Arm order matters. Removed wins whatever the reason. Choose picks the text by reason,
        // with NoLot as its fallback. Every other action is a replacement, again keyed by reason
        // with NoLot last.
        var key = (notice.Action, notice.Reason) switch
        {
            (RestoredLotAction.Removed, _) => SalesEntryStringKeys.RestoredLotTakenOut,
            (RestoredLotAction.Choose, RestoredLotReason.Expired) => SalesEntryStringKeys.RestoredLotChooseExpired,
            (RestoredLotAction.Choose, RestoredLotReason.Unavailable) => SalesEntryStringKeys.RestoredLotChooseUnavailable,
            (RestoredLotAction.Choose, _) => SalesEntryStringKeys.RestoredLotChooseNoLot,
            (_, RestoredLotReason.Expired) => SalesEntryStringKeys.RestoredLotReplacedExpired,
            (_, RestoredLotReason.Unavailable) => SalesEntryStringKeys.RestoredLotReplacedUnavailable,
            _ => SalesEntryStringKeys.RestoredLotReplacedNoLot,
        };
        // Lot numbers are passed through DocumentNumberText.Isolate, so they render intact inside
        // a translated sentence. The product name is inserted as is.
        var sentence = InterfaceLanguages.Text(key, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["product"] = notice.ProductName,
            ["lot"] = DocumentNumberText.Isolate(notice.OldLotNo),
            ["newlot"] = DocumentNumberText.Isolate(notice.NewLotNo),
        });
        // The MRP clause is appended only when the price was lowered and both the MRP and the new
        // price are known. A lowered price without either figure adds nothing.
        if (notice.PriceLowered && notice.Mrp is { } mrp && notice.Price is { } price)
            sentence += " " + InterfaceLanguages.Text(SalesEntryStringKeys.MrpCapped,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["product"] = notice.ProductName, ["mrp"] = SalesText.Amount(FormatterNow(), mrp), ["price"] = SalesText.Amount(FormatterNow(), price)
                });
        // The discount clause is independent of the MRP clause. Both can be appended, MRP first.
        if (notice.DiscountDropped)
            sentence += " " + InterfaceLanguages.Text(SalesEntryStringKeys.RestoredLotDiscountDropped,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = notice.ProductName });
        return sentence;
    }

    /// <summary>
    /// The expiry panel is scoped to this branch and register with no third scope value. The action
    /// factory yields null when nobody is signed in.
    /// </summary>
    ExpirySettingsViewModel ExpirySettingsPanel()
        => new(InterfaceLanguages, Settings,
            SettingsAdministration, new SettingScopeContext(BranchUid, RegisterUid, null),
            () => Permissions.UserUid is null ? null : Permissions.BeginActionAs());

    /// <summary>Expiry overview and its one branch-scoped query owner.</summary>
    public ViewExpiryListOperation ExpiryList { get; private set; }

    /// <summary>
    /// Assemble a customer's live view: the directory-linked account (the party for a linked account and its structural
    /// domain key for an unlinked one, the same key the unlinked credit sale wrote under), over the writer-free
    /// balance query — Receive Money publishes an account change fresh, and every surface holds one account dictionary.
    /// </summary>
    CustomerAccountViewModel ComposeCustomerAccount()
    {
        // The balance is read through the same Khata the ledger page reads, so the account view
        // and Receive Money agree on what is owed.
        var customer = new CustomerAccountViewModel(InterfaceLanguages, FormatterNow(), Khata, Customers, CustomerGroups,
            Permissions, Permissions, BaseCurrency, () => Clock.Effective, RouteToCustomerPage, Notifier,
            CustomerCredit.Limits);
        // The receive and credit-limit panels are built fresh for each composed account view, with
        // the refund attached after them. A payment method activated since the last view is
        // therefore offered.
        customer.AttachPanels(CreateReceiveMoney(), CreateCreditLimit());
        customer.AttachRefund(CreateRefundMoney());
        return customer;
    }

    /// <summary>The Receivables age — running lazily and only while its page is pinned, like every live count.</summary>
    internal ReceivablesAgeingQuery ReceivablesAgeing => this.receivablesAgeing ??= new ReceivablesAgeingQuery(
        new SqliteReceivablesAgeingStore(this.writer, this.BaseCurrency, this.ShopDefaultCreditLimitScaledUnits),
        this.Audit, this.BranchUid, this.RegisterUid);

    /// <summary>One seat for Receive Money — built per call so a method activated in Settings since opening the form is offered now.</summary>
    internal ReceiveMoneyViewModel CreateReceiveMoney()
        => new(InterfaceLanguages, formatter: this.FormatterNow(), khata: Khata, customers: Customers, actors: Permissions,
            permissions: Permissions, methods: this.ReceiveMethods, spooler: this.ReceiptSpooler, shopName: () => PrintedBusinessNameOf(BusinessProfiles.Read()), currency: this.BaseCurrency);

    /// <summary>A fresh Credit-limit form (its target is set when a page opens it).</summary>
    internal CreditLimitViewModel CreateCreditLimit()
        => new(this.InterfaceLanguages, formatter: this.FormatterNow(), credit: this.CustomerCredit, groups: this.CustomerGroups,
            actors: this.Permissions, permissions: this.Permissions, currency: this.BaseCurrency, writeOwnership: this.WriteOwnership);
    /// The live receive-money methods: visible, active built-ins with a behaviour (today Cash and Card).
    IReadOnlyList<ReceiveMoneyMethod> ReceiveMethods()
        => [.. PaymentMethods.List().Where(method => method is { IsSelectable: true, BehaviourClass: PaymentBehaviourClass.Cash or PaymentBehaviourClass.Card })
            .OrderBy(method => method.DisplayOrder)
            .Select(method => new ReceiveMoneyMethod(method.Uid, PaymentMethodNaming.NameOf(method), method.AccountCode, method.AccountUid))];

    /// <summary>What a customer owes here (The Shared Definition Of "Outstanding") — through the same account view the ledger page reads.</summary>
    public KhataService Khata { get; private set; }
}
