/*
 * Supplies the small callbacks that ApplicationHost hands to its features. These include settings
 * read for the current branch and register, navigation to the reports dashboard and the
 * barcode-label screens, licence-standing checks, label-run source lists, and counts of label
 * copies. Most members pass straight through to host properties or services. The rest sort or
 * filter lists, or build records from stock counts. Two nested adapters wrap a delegate or an
 * inner access finisher so the host can react when setup finishes, and a status-chip source keyed
 * "integrity" keeps the host and shell view model it is given.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using TalroVia.Adapters.Cloud;
using TalroVia.Adapters.Hardware;
using TalroVia.Adapters.Lan;
using TalroVia.Adapters.Updates;
using TalroVia.Application.Backup;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Licensing;
using TalroVia.Application.Network;
using TalroVia.Application.Onboarding;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Payments;
using TalroVia.Application.Printing;
using TalroVia.Application.Procurement;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Sync;
using TalroVia.Application.Tax;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Sync;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Licensing;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Sync;
using TalroVia.Presentation.Access;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Features.Labels;
using TalroVia.Presentation.Features.Promotions;
using TalroVia.Presentation.Licensing;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Reporting;
using Money = TalroVia.Core.Monetary.Money;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Documents can be edited only outside a training session.
    /// </summary>
    private bool CanEditDocuments() => !IsTrainingSession;

    private string? BackupSetFolder() => BackupFolder;

    /// <summary>
    /// Reads the effective first-day-of-week setting scoped to the current branch and register,
    /// with null as the third scope value, and casts the stored value to DayOfWeek. FirstDayOfWeek
    /// below does the same lookup.
    /// </summary>
    private DayOfWeek WeekStartsOn()
    {
        var context = new SettingScopeContext(BranchUid, RegisterUid, null);
        return (DayOfWeek)Settings.Effective(SettingsCatalog.FirstDayOfWeek, context).Value;
    }

    /// <summary>
    /// Both dashboard hooks go through the shell from ComposeShell. CanReturnToDashboard asks that
    /// shell whether the dashboard destination can be reached.
    /// </summary>
    private void GoToDashboard() => ComposeShell().NavigateTo(NavigationDestination.ReportsDashboard);

    private bool CanReturnToDashboard() => ComposeShell().CanNavigateTo(NavigationDestination.ReportsDashboard);

    /// <summary>
    /// When there is no sellable location, this returns Guid.Empty, so callers always get a Guid
    /// and must read Guid.Empty as "no location".
    /// </summary>
    private Guid CountScope()
    {
        var destination = SellableLocationOrNone();
        return destination ?? Guid.Empty;
    }

    private CreateAdjustmentOperation CreateAdjustment() => Adjustments;

    private IProductPictureRenderer LabelPictureRenderer() => PictureRenderer;

    private Guid? CallerRegisterUid() => RegisterUid;

    /// <summary>
    /// Count lines can be entered only while the current write-ownership reading says this terminal
    /// originates writes.
    /// </summary>
    private bool CountLinesCanEnter() => WriteOwnership.Read().ThisTerminalOriginates;

    private Guid? SalesRegisterUid() => RegisterUid;

    private Task<BranchRole> ResolveBranchRole(CancellationToken token) => BranchRole.CurrentAsync(token);

    /// <summary>
    /// The three label saves share InvokeLabelWrite, which takes the operation's InvokeAsync and
    /// the value to write and returns a guarded outcome.
    /// </summary>
    private Task<GuardedOutcome<LabelDesignOutcome>> SaveLabelDesign(LabelDesign design) => InvokeLabelWrite(ChangeLabelDesign.InvokeAsync, design);

    private Task<GuardedOutcome<LabelStockOutcome>> SaveLabelStock(StoredLabelStock stock) => InvokeLabelWrite(ChangeLabelStock.InvokeAsync, stock);

    private Task<GuardedOutcome<LabelDesignOutcome>> SaveLabelDesignAssignment(LabelDesignAssignmentRequest request) => InvokeLabelWrite(AssignLabelDesign.InvokeAsync, request);

    /// <summary>
    /// The product count comes from Categories for the category's uid, so each call to build a
    /// choice runs one count.
    /// </summary>
    private LabelCategoryChoice CategoryLabelChoice(Category category) => new(category.Uid, category.Name, Categories.CountProductsIn(category.Uid));

    private DateTimeOffset PromotionNow() => Clock.Effective;

    /// <summary>
    /// With no signed-in user there is no actor; otherwise a new action is begun as that user.
    /// </summary>
    private UserActor? EditorCloseWriter() => Permissions.UserUid is null ? null : Permissions.BeginActionAs();

    private IReadOnlyList<Batch> OpenStockLotChoices(Guid uid)
    {
        // Returns a new list on each call, so callers can keep it without sharing state with the
        // batch records.
        var lots = new List<Batch> { };
        // Lots with no expiry date sort after every dated lot, so the soonest-expiring lot comes
        // first; ties on expiry order by batch number using ordinal comparison, which keeps the
        // order independent of culture. Archived lots are left out by the query.
        lots.AddRange(BatchRecords.List(new BatchQuery(uid)).OrderBy(batch => batch.ExpiresOn ?? DateOnly.MaxValue)
            .ThenBy(batch => batch.BatchNo, StringComparer.Ordinal));
        IReadOnlyList<Batch> result = lots;
        return result;
    }

    private IReadOnlyList<LabelRunSourceDocument> ReceiptSearchSource() => LabelRunGoodsReceived(5);

    private IReadOnlyList<LabelRunSourceDocument> CountSearchSource() => LabelRunCounts(5);

    private IReadOnlyList<BarcodeLabelsSourceChoice> ProductCategoryChoices()
    {
        var choices = new List<BarcodeLabelsSourceChoice> { };
        // Archived categories are skipped. Names sort case-insensitively under the current
        // culture, so the order shown can differ between cultures, unlike the ordinal batch-number
        // sort above.
        choices.AddRange(Categories.List().Where(category => !category.IsArchived)
            .OrderBy(category => category.Name, StringComparer.CurrentCultureIgnoreCase).Select(category => new BarcodeLabelsSourceChoice(category.Uid, category.Name)));
        IReadOnlyList<BarcodeLabelsSourceChoice> result = choices;
        return result;
    }

    private IReadOnlyList<BarcodeLabelsSourceChoice> ProductSupplierChoices()
    {
        var choices = new List<BarcodeLabelsSourceChoice> { };
        // The active-supplier query is limited by LabelSourceChoices (500). Sorting by name
        // happens after the query, so the limit applies before the ordering.
        choices.AddRange(Suppliers.List(SupplierQuery.Active(LabelSourceChoices)).OrderBy(supplier => supplier.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(supplier => new BarcodeLabelsSourceChoice(supplier.Uid, supplier.Name)));
        IReadOnlyList<BarcodeLabelsSourceChoice> result = choices;
        return result;
    }

    /// <summary>
    /// Opens the barcode-labels screen with no intent. The next hook routes to it with an
    /// EditDesign intent for one design uid instead.
    /// </summary>
    private bool OpenBarcodeLabelsByDocuments() => ComposeShell().NavigateTo(NavigationDestination.ProductsBarcodeLabels);

    private bool OpenBarcodeLabelDesign(Guid uid) =>
        RouteToBarcodeLabels(BarcodeLabelsIntent.EditDesign(uid));

    /// <summary>
    /// Builds a stock-count source document. Its fourth field is empty, and its time is the
    /// business day at midnight with a zero offset. Its line total is the number of sheet entries
    /// that have a counted quantity, re-read through StockCounts.Find; if the count is no longer
    /// found, the total is 0.
    /// </summary>
    private LabelRunSourceDocument GoodsReceiptSearchDocument(StockCount count) =>
        new(count.Uid, LabelRunSourceDocumentKind.StockCount, count.DocumentNumber, string.Empty,
            new DateTimeOffset(count.BusinessDay.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero),
            StockCounts.Find(count.Uid)?.Sheet.Count(entry => entry.Counted is not null) ?? 0);

    /// <summary>
    /// Counted is dereferenced with no check, so only lines that have a counted quantity may be
    /// passed in.
    /// </summary>
    private LabelRunSourceLine GoodsReceiptCountedLine(StockCountLine line) =>
        new(line.ProductUid, LabelCopies(line.ProductUid, line.Counted!.Value.ToDecimal()));

    /// <summary>
    /// The most suppliers or documents a label-run source list offers.
    /// </summary>
    private const int LabelSourceChoices = 500;

    /// <summary>
    /// One label per whole unit of a line's quantity. A product sold by weight or measure (a base
    /// unit with decimals), a part quantity or none still gets the one label the run starts from.
    /// </summary>
    private int LabelCopies(Guid productUid, decimal quantity) =>
        quantity >= 1m && quantity == decimal.Truncate(quantity)
            && StockedProducts.Find(productUid)?.BaseUnit.DecimalPlaces is null or 0
            ? (int)Math.Min(quantity, int.MaxValue)
            : BarcodeLabelsPrintRow.MinimumCopies;

    /// <summary>
    /// Runs the replication schedule's cycle with the caller's cancellation token.
    /// </summary>
    private Task RunReplicationcycleAsync(CancellationToken token) => replicationSchedule.RunAsync(token);

    /// <summary>
    /// Describes an unreachable pull: zero for both counts, no oplog coordinates, the default for
    /// the fifth field, and no chunk rejection. It is static, so it can be built without a host
    /// instance.
    /// </summary>
    internal static ReplicationPullOutcome UnreachableReplicationPullOutcome() =>
        new(ReplicationPullVerdict.Unreachable, 0, 0, Array.Empty<OplogCoordinate>(), default, ChunkRejection.None);

    /// <summary>
    /// Null when no licence token is held.
    /// </summary>
    private Guid? TokenId() => LicenceState.Token?.Claims.TokenId;

    /// <summary>
    /// Each call judges the licence again at the licence-check boundary, as CurrentLicenceStanding
    /// does.
    /// </summary>
    private LicenceStanding LicenceStanding() => JudgeLicence(LicenceBoundary.LicenceCheck);

    private Guid Branch() => BranchUid;

    /// <summary>
    /// Backups count as write-protected only when the licence standing, judged at a licence
    /// check, is locked.
    /// </summary>
    private bool BackupIsWriteProtected() =>
        JudgeLicence(LicenceBoundary.LicenceCheck).IsLocked;

    private LicenceStanding CurrentLicenceStanding() => JudgeLicence(LicenceBoundary.LicenceCheck);

    private DateTimeOffset EffectiveTimeNow() => EntitlementTime.Effective;

    /// <summary>
    /// The owner argument is ignored, and the text is shown as an info notification.
    /// </summary>
    private void ShowReceiptHardwareMessage(object? owner, string text) => Notifier.Info(text);

    /// <summary>
    /// The lockout facts are read on the first call and stored in lockoutFacts. Every later call
    /// returns that stored value without reading again.
    /// </summary>
    private LicenceLockedOutFacts LockoutFacts() => lockoutFacts ??= ReadLockoutFacts(LockoutRunsOnClient);

    private DayOfWeek FirstDayOfWeek()
    {
        var context = new SettingScopeContext(BranchUid, RegisterUid, null);
        return (DayOfWeek)Settings.Effective(SettingsCatalog.FirstDayOfWeek, context).Value;
    }

    /// <summary>
    /// Runs the action given to the constructor each time Run is called.
    /// </summary>
    private sealed class CompletionHooks : IFirstRunCompletionHooks
    {
        private readonly Action run;

        public CompletionHooks(Action run) => this.run = run;

        public void Run() => run();
    }

    /// <summary>
    /// Decorates another access finisher so the host is handed the finished shop after a successful
    /// finish.
    /// </summary>
    private sealed class HandOffFinishing : IAccessFinishing
    {
        private readonly IAccessFinishing inner;

        private readonly Action<AccessFinishedShop> finished;

        public HandOffFinishing(IAccessFinishing inner, Action<AccessFinishedShop> finished)
        {
            this.inner = inner;
            this.finished = finished;
        }

        public async Task<AccessFinishingOutcome> FinishAsync(
            Action<AccessFinishingStage>? stageFinished = null,
            CancellationToken cancellationToken = default)
        {
            // ConfigureAwait(true) resumes on the captured synchronization context, so the
            // finished callback runs there, such as on the UI thread.
            var outcome = await inner.FinishAsync(stageFinished, cancellationToken)
                .ConfigureAwait(true);
            // The hand-off fires only for a finish, with or without its registration pending. Every other result
            // is returned unchanged and no shop is passed on.
            if (outcome.Result is AccessFinishingResult.Finished
                or AccessFinishingResult.FinishedRegistrationPending)
            {
                finished(outcome.Shop);
            }

            return outcome;
        }
    }

    /// <summary>
    /// Groups the cart-line editing operations with the token of the cart they apply to.
    /// </summary>
    private sealed record CartLineEditors(
        AdjustCartQuantityOperation Quantity,
        RemoveCartLineOperation Removal,
        OverrideLinePriceOperation Price,
        DiscountLineOperation Discount,
        DiscountInvoiceOperation InvoiceDiscount,
        Guid CartToken);

    /// <summary>
    /// Records the below-minimum choice made, with an approver uid only when one applies.
    /// </summary>
    private readonly record struct BelowMinimumDecision(BelowMinimumChoice Choice, Guid? ApproverUid);

    private sealed partial class DataIntegrityChipSource : IStatusChipSource
    {
        private readonly ApplicationHost host;

        private readonly ShellViewModel shell;

        public DataIntegrityChipSource(ApplicationHost host, ShellViewModel shell)
        {
            this.host = host;
            this.shell = shell;
        }

        /// <summary>
        /// "integrity" identifies this chip among the status chips, and the chip can always be
        /// activated.
        /// </summary>
        public string Key => "integrity";

        public bool CanActivate => true;
    }
}
