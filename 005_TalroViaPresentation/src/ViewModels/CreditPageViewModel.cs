using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using TalroVia.Application.Customers;
using TalroVia.Application.Interchange;
using TalroVia.Application.Network;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;
using Permissions = TalroVia.Application.Security.Permissions;
using CustomerBalance = TalroVia.Domain.Customers.BalanceDirection;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The credit page: an age analysis of who owes the shop and whom the shop owes, with the dialogs
/// that receive money, refund it, set a credit limit or remind a customer.
/// </summary>
/// <remarks>
/// The three tiles are the totals across all customers; the chips narrow the table to the
/// customers owing you, the overdue ones or the ones you owe, and a search narrows it further.
/// An unsaved credit limit is what the page's draft guard asks about before the page is left.
/// </remarks>
[EditionFeature(Feature.CreditManagement)]
public sealed class CreditPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDraftSource
{
    /// <summary>The rows shown per page.</summary>
    public const int PageSize = 12;

    private readonly ReceivablesAgeingQuery query;
    private readonly IActorSource actors;
    private readonly Func<DateOnly> today;
    private readonly Func<int> utcOffsetMinutes;
    private readonly Func<CustomerIntent, bool> route;
    private readonly Func<string, string, Task<bool>> openWhatsApp;
    private readonly Func<string> shopName;
    private readonly IWriteOwnershipQuery? writeOwnership;
    private int pageIndex;
    private ReceivablesAgeing? last;
    private ChipOption selectedChip;
    private bool reconciling;
    private Func<TableExportFormat, RecordExportData, Func<byte[], CancellationToken,
        Task<bool>>, bool, CancellationToken, Task<RecordExportOutcome>>? export;
    private bool canExport;
    private ReceivablesView view = ReceivablesView.OweYou;
    private string searchText = string.Empty;
    private string searched = string.Empty;
    private string remindMessage = string.Empty;
    private string remindRefusal = string.Empty;
    private int generation;
    private ReceivableRow? reminding;
    private readonly INotifier? notifier;
    private readonly DraftLeaveGuard? draftLeave;
    private IDisposable? draftRegistration;

    /// <summary>
    /// Arranges the page with its dialogs and its query, and resolves its prose.
    /// </summary>
    /// <remarks>
    /// <paramref name="today"/> is read fresh on every load, because the business day may change
    /// while the page waits.
    /// </remarks>
    public CreditPageViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        ReceivablesAgeingQuery query,
        IActorSource actors,
        Func<DateOnly> today,
        Func<int> utcOffsetMinutes,
        ReceiveMoneyViewModel receive,
        CreditLimitViewModel limit,
        Func<CustomerIntent, bool> route,
        Func<string, string, Task<bool>> openWhatsApp,
        Func<string> shopName,
        IWriteOwnershipQuery? writeOwnership = null,
        INotifier? notifier = null,
        DraftLeaveGuard? draftLeave = null,
        RefundMoneyViewModel? refund = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(today);
        ArgumentNullException.ThrowIfNull(utcOffsetMinutes);
        ArgumentNullException.ThrowIfNull(receive);
        ArgumentNullException.ThrowIfNull(limit);
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(openWhatsApp);
        ArgumentNullException.ThrowIfNull(shopName);
        Localiser = localiser;
        Formatter = formatter;
        this.query = query;
        this.actors = actors;
        this.today = today;
        this.utcOffsetMinutes = utcOffsetMinutes;
        this.route = route;
        this.openWhatsApp = openWhatsApp;
        this.shopName = shopName;
        this.writeOwnership = writeOwnership;
        this.notifier = notifier;
        this.draftLeave = draftLeave;
        Receive = receive;
        Limit = limit;
        Refund = refund;
        Affix = MoneyAffix.From(formatter);
        PageKeys = new PageKeys(localiser, null,
            SalesCommand.PageFind);
        // A settled receipt or a saved limit reloads the page and says what it did.
        Receive.Completed += (_, _) =>
        {
            // An empty sentence means there is nothing to announce, and the reload still happens.
            if (Receive.LastReceivedSentence.Length > 0)
            {
                notifier?.Info(Receive.LastReceivedSentence);
            }
            // The dialog notifications are raised before the reload is started, so focus and
            // placement settle even while the reload is still running.
            NotifyDialog();
            // The reload is not awaited. Its generation keeps a slower earlier load from
            // overwriting it.
            _ = LoadAsync();
        };
        Receive.Closed += (_, _) => NotifyDialog();
        Limit.Saved += (_, _) =>
        {
            notifier?.Info(Localiser.Text(CustomersStringKeys.CreditSaved));
            _ = LoadAsync();
        };
        Limit.Closed += (_, _) => NotifyDialog();
        // IsAnyDialogOpen is derived from the dialogs' own IsOpen, so any change on a dialog
        // raises it again.
        Receive.PropertyChanged += (_, _) => Notify(nameof(IsAnyDialogOpen));
        Limit.PropertyChanged += (_, _) => Notify(nameof(IsAnyDialogOpen));
        // The refund dialog is optional. Without it, IsRefundOpen is false and rows never offer a
        // refund.
        if (refund is not null)
        {
            // A refund, like a receipt, reloads the page and says what it did.
            refund.Completed += (_, _) =>
            {
                if (refund.LastRefundedSentence.Length > 0)
                {
                    notifier?.Info(refund.LastRefundedSentence);
                }
                NotifyDialog();
                _ = LoadAsync();
            };
            refund.Closed += (_, _) => NotifyDialog();
            refund.PropertyChanged += (_, _) => Notify(nameof(IsAnyDialogOpen));
        }
        Resolve();
    }

    /// <summary>The keys the page owns, for the keyboard controller.</summary>
    public PageKeys PageKeys { get; }

    /// <summary>The localiser the page resolves its prose through.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>Amounts in the page's own formatter, so they agree with the sale and price pages.</summary>
    public IValueFormatter Formatter { get; }

    /// <summary>The currency's affixes for the amounts the fields show.</summary>
    public MoneyAffix Affix { get; }

    /// <summary>The dialog a row asks to receive money against one customer's account.</summary>
    public ReceiveMoneyViewModel Receive { get; }

    /// <summary>The dialog a row asks to record what the shop is willing to lend one customer.</summary>
    public CreditLimitViewModel Limit { get; }

    /// <summary>The dialog a row asks to pay one customer's credit back to them.</summary>
    public RefundMoneyViewModel? Refund { get; }
    /// <summary>Whether the refund dialog is open.</summary>
    public bool IsRefundOpen => Refund?.IsOpen ?? false;
    /// <summary>The words every list table says.</summary>
    public TableChromeText TableChrome { get; private set; } = null!;

    /// <summary>The words the page owns, resolved again on every language change.</summary>
    public string SearchPlaceholder { get; private set; } = string.Empty;

    /// <summary>The search's own accessible name.</summary>
    public string SearchName { get; private set; } = string.Empty;
    /// <summary>The search box's clear-by-pointer name.</summary>
    public string SearchClearLabel { get; private set; } = string.Empty;
    /// <summary>The find command's own key name, resolved at build and on every language change.</summary>
    public string FindKey { get; private set; } = string.Empty;

    /// <summary>The money your customers owe you.</summary>
    public string OwedLabel { get; private set; } = string.Empty;

    /// <summary>The same figure, set aside: it is what a credit keeper opens the page to know.</summary>
    public string OwedText { get; private set; } = string.Empty;

    /// <summary>How many customers that money is spread across.</summary>
    public string OwedDescription { get; private set; } = string.Empty;

    /// <summary>The money you owe your customers.</summary>
    public string YouOweLabel { get; private set; } = string.Empty;

    /// <summary>The same figure.</summary>
    public string YouOweText { get; private set; } = string.Empty;

    /// <summary>How many customers you owe.</summary>
    public string YouOweDescription { get; private set; } = string.Empty;

    /// <summary>The money waiting past its date.</summary>
    public string OverdueLabel { get; private set; } = string.Empty;

    /// <summary>The same figure, set aside.</summary>
    public string OverdueText { get; private set; } = string.Empty;

    /// <summary>How many customers are waiting.</summary>
    public string OverdueDescription { get; private set; } = string.Empty;

    /// <summary>What the three view chips are filters for, spoken once for the group.</summary>
    public string ChipsName { get; private set; } = string.Empty;

    /// <summary>The views the chips select between; each carries how many customers it holds.</summary>
    public ObservableCollection<ChipOption> Chips { get; } = new();

    /// <summary>The table's rows: a leading total row, then the customers on the current page.</summary>
    public BatchCollection<CreditRowViewModel> Rows { get; } = new();

    /// <summary>The selected chip, and through it the view the page is filtered to.</summary>
    public ChipOption SelectedChip
    {
        get => selectedChip;
        set
        {
            // The reconciling flag blocks write-backs while ReconcileChips rebuilds the
            // collection. Clearing and re-adding chips can make the bound selector push a null or
            // stale chip back in. Without this flag, that would change the view and start an extra
            // load.
            if (value is null || reconciling || Equals(value, selectedChip))
            {
                return;
            }
            selectedChip = value;
            // Picking a chip that maps to the view already shown only records the chip. It does
            // not reset the page or reload.
            var chosen = ViewOf(value.Key);
            if (chosen != view)
            {
                view = chosen;
                // The page is reset to the first one because an index carried over from another
                // view could point past that view's pages.
                pageIndex = 0;
                _ = LoadAsync();
            }
        }
    }

    /// <summary>
    /// Whether the customers owing money are in view. Withheld while the page is refused.
    /// </summary>
    public bool IsOweYou => view == ReceivablesView.OweYou && !IsRefused;

    /// <summary>Whether the overdue customers are in view. Withheld while the page is refused.</summary>
    public bool IsOverdue => view == ReceivablesView.Overdue && !IsRefused;

    /// <summary>
    /// Whether the customers you owe are in view. Withheld while the page is refused.
    /// </summary>
    public bool IsYouOwe => view == ReceivablesView.YouOwe && !IsRefused;

    /// <summary>
    /// The page of the filtered table, clamped to the pages there are.
    /// </summary>
    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // The index is clamped to the pages the last result held. For example, 30 rows give
            // PageCount 3, so a request for 5 becomes 2. With no result, PageCount is 0 and every
            // value clamps to 0.
            var next = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            // Index changes pushed by the pager while rows are being reconciled are ignored, so a
            // rebuild does not start its own load.
            if (next == pageIndex || reconciling)
            {
                return;
            }
            pageIndex = next;
            _ = LoadAsync();
        }
    }

    /// <summary>How many pages the filtered list fills.</summary>
    public int PageCount =>
        last is null ? 0 : (int)Math.Ceiling(last.Total.Count / (double)PageSize);

    /// <summary>How many customers the filtered list is spread across, overall.</summary>
    public int TotalRows => last?.Total.Count ?? 0;

    /// <summary>What the table says when the filtered list holds no one.</summary>
    public string EmptyText { get; private set; } = string.Empty;

    /// <summary>
    /// Whether the query was refused. A refusal is said where the list would be.
    /// </summary>
    public bool IsRefused => Refusal.Length > 0;
    /// <summary>The refusal the query's verdict names, empty while the page is allowed.</summary>
    public string Refusal { get; private set; } = string.Empty;

    /// <summary>The columns again, so every heading is chrome and not data.</summary>
    public string ColumnCustomer { get; private set; } = string.Empty;
    /// <summary>Heading for customers' days 0-30 bucket balance column.</summary>
    public string ColumnDays0To30 { get; private set; } = string.Empty;
    /// <summary>Heading for customers' days 31-60 bucket balance column.</summary>
    public string ColumnDays31To60 { get; private set; } = string.Empty;
    /// <summary>Heading for customers' days 61-90 bucket balance column.</summary>
    public string ColumnDays61To90 { get; private set; } = string.Empty;
    /// <summary>Heading for customers' days 91 and over bucket balance column.</summary>
    public string ColumnOver90 { get; private set; } = string.Empty;
    /// <summary>The owe-you view's balance column heading.</summary>
    public string ColumnOwesYou { get; private set; } = string.Empty;
    /// <summary>The column heading again, so it is chrome and not data.</summary>
    public string ColumnLimit { get; private set; } = string.Empty;
    /// <summary>The column heading again, so it is chrome and not data.</summary>
    public string ColumnHowLong { get; private set; } = string.Empty;
    /// <summary>The column heading again, so it is chrome and not data.</summary>
    public string ColumnOverdue { get; private set; } = string.Empty;
    /// <summary>The column heading again, so it is chrome and not data.</summary>
    public string ColumnLastMoneyIn { get; private set; } = string.Empty;
    /// <summary>The you-owe view's balance column heading.</summary>
    public string ColumnYouOwe { get; private set; } = string.Empty;
    /// <summary>The last-entry view's newest-entry time column heading.</summary>
    public string ColumnLastEntry { get; private set; } = string.Empty;

    /// <summary>The named command on each row: receiving money.</summary>
    public string ReceiveLabel { get; private set; } = string.Empty;
    /// <summary>The named command on each row: reminding of money.</summary>
    public string RemindLabel { get; private set; } = string.Empty;

    /// <summary>The named command on each row: refunding money.</summary>
    public string RefundLabel { get; private set; } = string.Empty;

    /// <summary>The list's own save, above the table.</summary>
    public string SavePdfLabel { get; private set; } = string.Empty;

    /// <summary>The named command above the table: printing the last receipt.</summary>
    public string PrintReceiptLabel { get; private set; } = string.Empty;

    /// <summary>The reminder dialog's title, the selected customer's name said into it.</summary>
    public string RemindTitle { get; private set; } = string.Empty;

    /// <summary>The dialog's own instruction: the phone the message is addressed to, and nothing else sent.</summary>
    public string RemindLead { get; private set; } = string.Empty;

    /// <summary>The message field's accessible name.</summary>
    public string RemindMessageName { get; private set; } = string.Empty;

    /// <summary>Words the reminder says twice, under the field and on the open command, that nothing reaches the customer from the page.</summary>
    public string RemindSendsNothing { get; private set; } = string.Empty;

    /// <summary>The open command's own name.</summary>
    public string RemindOpenLabel { get; private set; } = string.Empty;

    /// <summary>The reminder dialog's cancel: leave it and send nothing.</summary>
    public string CancelLabel { get; private set; } = string.Empty;

    /// <summary>The Escape key's name in the dialogs.</summary>
    public string EscapeKey { get; private set; } = string.Empty;
    /// <summary>The Enter key's name in the dialogs.</summary>
    public string EnterKey { get; private set; } = string.Empty;

    /// <summary>Whether the last receipt may be printed.</summary>
    public bool CanPrintReceipt => Receive.CanPrintReceipt;

    /// <summary>Whether the page has anything for its end rail to stand over, so the rail can go when it does not.</summary>
    public bool HasMessages => CanPrintReceipt || IsRefused;

    /// <summary>Whether the reminder dialog is open, waiting for the keeper to open WhatsApp or cancel.</summary>
    public bool IsRemindOpen => reminding is not null;

    /// <summary>The message the dialog offers, editable before it is ever sent.</summary>
    public string RemindMessage { get => remindMessage; set => remindMessage = value ?? string.Empty; }
    /// <summary>What refused the open command, waiting for the keeper to see it in the dialog.</summary>
    public string RemindRefusal => remindRefusal;

    /// <summary>Whether a refusal is waiting in the dialog, for the view to settle the move to it.</summary>
    public bool HasRemindRefusal => remindRefusal.Length > 0;

    /// <summary>Whether any of the page's dialogs is open, so the view can settle focus on it once rather than once per dialog.</summary>
    public bool IsAnyDialogOpen => Receive.IsOpen || Limit.IsOpen || IsRemindOpen || IsRefundOpen;

    /// <summary>
    /// Where the shown dialog stands: over the centre, and at the page's end while the credit
    /// limit is what is being changed.
    /// </summary>
    public ModalDialogPlacement DialogPlacement =>
        Limit.IsOpen ? ModalDialogPlacement.InlineEnd : ModalDialogPlacement.Centre;

    /// <summary>
    /// The dialog's width: widest for the limit, then the reminder, then the money dialogs.
    /// </summary>
    public double DialogWidth => Limit.IsOpen ? 640 : (IsRemindOpen ? 600 : 540);

    /// <summary>
    /// The open dialog's own name, which its lone heading restates at full size beside it.
    /// </summary>
    public string DialogAccessibleName =>
        Limit.IsOpen ? Limit.Title : (IsRemindOpen ? RemindTitle : (IsRefundOpen ? Refund!.Title : Receive.Title));

    /// <summary>Registers the draft guard, and reloads on later showings, since payments recorded on other pages land here.</summary>
    public void OnShown(bool firstTime)
    {
        // Registered once, however often the page is shown.
        draftRegistration ??= draftLeave?.Register(this);
        // The first showing is not reloaded here; the loading on that first showing is left to
        // whoever shows the page.
        if (!firstTime)
        {
            _ = LoadAsync();
        }
    }

    /// <summary>
    /// Retires the guard.
    /// </summary>
    public void OnHidden()
    {
        draftRegistration?.Dispose();
        draftRegistration = null;
    }

    /// <summary>Which page this is, for the guard's own messages.</summary>
    NavigationDestination IDraftSource.Destination => NavigationDestination.CustomerCredit;

    /// <summary>Whether the staged limit is an outstanding change the selection would leave behind.</summary>
    public bool IsDirty => Limit.IsDirty;

    /// <summary>
    /// Lets the limit dialog settle its staged change before the page is left.
    /// </summary>
    public void AskToLeave(Action proceed) => Limit.AskToLeave(proceed);

    /// <summary>
    /// Loads the current page of the selected view.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // The export permission is read afresh on every load.
        var actor = actors.BeginActionAs();
        // Permissions are read again on each load, so a change of user or role shows up in
        // CanSavePdf without the page being rebuilt.
        canExport = actor.Permissions.Has(Permissions.CustomerExport);
        // Every load takes a new generation before it awaits. Only the newest load may write last,
        // Refusal or Rows; any older one that finishes later is dropped further down.
        var generation = ++this.generation;
        // The writer's standing is read only when the query refuses, so the refusal can say why.
        var request = new ReceivablesAgeingRequest(view, searched, pageIndex * PageSize, PageSize,
            today(), utcOffsetMinutes());
        // The query and the standing read run off the UI thread. ConfigureAwait(true) brings the
        // continuation back to the UI context, because everything after it changes bound
        // properties and Rows.
        var (outcome, standing) = await Task.Run(async () =>
        {
            var outcome = await query.InvokeAsync(actor, request, cancellationToken).ConfigureAwait(false);
            // The standing is only needed to explain a refusal. An allowed result with a value
            // skips the read and uses Solo. When no ownership query is given, Solo is used as
            // well.
            var standing = outcome.Verdict is GuardVerdict.Executed && outcome.Result is not null
                ? CoordinatorStanding.Solo
                : (writeOwnership?.Read() ?? CoordinatorStanding.Solo);
            return (outcome, standing);
        }, cancellationToken).ConfigureAwait(true);
        // Dropped, not refused: the page has moved on, and a result drawn now would land under
        // chips it was never asked for.
        if (generation != this.generation)
        {
            // This compares the local generation captured above with the field, which may have
            // been bumped by a later chip, page or search change.
            return;
        }
        // An Allowed verdict whose Result is null is handled here as a refusal too. The table is
        // cleared so that no stale rows stay under the refusal text.
        if (outcome is not { Verdict: GuardVerdict.Executed, Result: { } ageing })
        {
            // The verdict names the reason, so the owner is told rather than shown a list
            // that would wrongly read as "there is no money owed".
            last = null;
            Refusal = CreditRefusals.For(outcome.Verdict, Localiser, standing);
            Rows.Clear();
            Refresh();
            return;
        }
        Refusal = string.Empty;
        last = ageing;
        // All three conditions are needed. No rows on the first page means the list really is
        // empty. A Total.Count of zero means nothing is left to fall back to, and the empty text
        // is shown instead.
        if (ageing.Rows.Count == 0 && pageIndex > 0 && ageing.Total.Count > 0)
        {
            // Settling a credit (receiving in full, or writing it off) can leave the filtered
            // list short of the page that was shown, and a page past the end says nothing: fall
            // back to the last page that still has rows rather than showing an empty page while
            // money remains to chase.
            pageIndex = PageCount - 1;
            // Loading again with the corrected index makes a second query, and that load takes a
            // fresh generation, so this call's result is not drawn. It cannot loop: Total.Count >
            // 0 makes PageCount at least 1, so the new index is a page that exists in the count
            // just read. Example: with 25 rows and the page at index 2, PageCount is 3 and the
            // index stays 2. If settling leaves 24 rows, PageCount is 2 and the load retries at
            // index 1.
            await LoadAsync(cancellationToken);
            return;
        }
        Refresh();
    }
    /// <summary>Searches for what is typed, from the first page.</summary>
    public Task SearchAsync()
    {
        // The text is trimmed, so a search made only of spaces counts as no search and shows the
        // whole view.
        searched = searchText.Trim();
        pageIndex = 0;
        return LoadAsync();
    }

    /// <summary>What is typed to find money owed to the business.</summary>
    public string SearchText { get => searchText; set => searchText = value ?? string.Empty; }

    /// <summary>Whether the table is a search result and the field shows its clear.</summary>
    public bool IsSearching => searched.Length > 0;

    /// <summary>Offers the page a way to write its overdue listing out.</summary>
    public void AttachExport(Func<TableExportFormat, RecordExportData,
        Func<byte[], CancellationToken, Task<bool>>, bool, CancellationToken,
        Task<RecordExportOutcome>> exporter)
    {
        ArgumentNullException.ThrowIfNull(exporter);
        export = exporter;
        Refresh();
    }

    /// <summary>
    /// Whether the overdue listing may be saved: the overdue view holds rows, a writer is
    /// attached, and the user may export customers.
    /// </summary>
    public bool CanSavePdf =>
        IsOverdue && TotalRows > 0 && export is not null && canExport;

    /// <summary>The format's name the save offers.</summary>
    public string PdfFormatName => TableChrome.ExportPdf;

    /// <summary>The file's starting name.</summary>
    public string PdfFileStem => Localiser.Text(CreditListStringKeys.PdfHeading);

    /// <summary>
    /// Saves the overdue listing — up to two hundred rows, with a note when there are more — and
    /// says so or why not.
    /// </summary>
    /// <param name="save">The save dialog, handed the file's bytes.</param>
    /// <param name="cancellationToken">The caller's cancellation.</param>
    public async Task SavePdfAsync(Func<byte[], CancellationToken, Task<string>> save,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(save);
        // The exporter is copied to a local first, so an exporter attached during the awaits below
        // cannot change the one this save uses.
        var exporter = export;
        if (exporter is null)
        {
            return;
        }
        var session = actors.BeginActionAs();
        // This reads its own overdue listing from the first row, capped at 200 and limited by the
        // current search. It is not the page on screen, so the file does not depend on which page
        // or chip is showing.
        var listing = await query.InvokeAsync(session, new ReceivablesAgeingRequest(
            ReceivablesView.Overdue, searched, 0, 200,
            today(), utcOffsetMinutes()), cancellationToken);
        if (listing.Verdict is not GuardVerdict.Executed || listing.Result is not { } overdue)
        {
            // A refused listing is warned about here rather than written to Refusal, so the page's
            // own list and tiles stay as they were loaded.
            notifier?.Warning(CreditRefusals.For(listing.Verdict, Localiser,
                writeOwnership?.Read() ?? CoordinatorStanding.Solo));
            Refresh();
            return;
        }
        var data = OverdueExportData(overdue);
        string? saved = null;
        // The writer sees success only when the save dialog returns a non-empty name. That name is
        // kept in saved for the message.
        async Task<bool> persist(byte[] bytes, CancellationToken token)
        {
            saved = await save(bytes, token);
            return saved is not null && saved.Length > 0;
        }
        var outcome = await exporter(TableExportFormat.Pdf, data, persist, false, cancellationToken);
        var unrepresentable = outcome.UnrepresentableCharacters;
        // The unrepresentable count is kept from the first attempt, because that attempt is the
        // one that reports it. The export is then run once more with its flag set to true.
        if (outcome.Kind == RecordExportKind.Unrepresentable)
        {
            outcome = await exporter(TableExportFormat.Pdf, data, persist, true, cancellationToken);
        }
        switch (outcome.Kind)
        {
            // Done counts as saved only when the save dialog returned a non-empty name. A Done
            // outcome without a name, such as a cancelled save dialog, says nothing. Other kinds
            // not listed here also say nothing.
            case RecordExportKind.Done when saved is { Length: > 0 }:
                notifier?.Info(Localiser.Text(CreditListStringKeys.PdfSaved,
                    new Dictionary<string, string> { ["file"] = saved }));
                if (unrepresentable > 0)
                {
                    notifier?.Warning(Localiser.Text(CreditListStringKeys.PdfUnrepresentable,
                        new Dictionary<string, string> { ["count"] = Formatter.Count(unrepresentable) }));
                }
                break;
            case RecordExportKind.Refused:
                notifier?.Warning(Localiser.Text(CreditListStringKeys.PdfRefused));
                break;
            case RecordExportKind.FileFailed:
                notifier?.Warning(Localiser.Text(CreditListStringKeys.PdfFailed));
                break;
        }
        Refresh();
    }

    /// <summary>
    /// The overdue listing as it was read, for the saved file: one row per customer and a
    /// totals row.
    /// </summary>
    internal RecordExportData OverdueExportData(ReceivablesAgeing list)
    {
        ArgumentNullException.ThrowIfNull(list);
        var rows = new List<IReadOnlyList<RecordExportCell>>();
        foreach (var row in list.Rows)
        {
            rows.Add(new[]
            {
                new RecordExportCell(row.Name), new RecordExportCell(row.Phone),
                new RecordExportCell(DaysText(row.OldestDays ?? 0)),
                new RecordExportCell(row.LastMoneyIn is { } lastIn
                    ? Formatter.DateOf(lastIn)
                    : Localiser.Text(CreditListStringKeys.Never)),
                new RecordExportCell(Formatter.AmountPlain(row.Overdue), row.Overdue.ToDecimal()),
            });
        }
        // The totals row fills the three middle columns with empty text, keeping five cells to
        // match the five columns.
        rows.Add(new RecordExportCell[]
        {
            new(Localiser.Text(CreditListStringKeys.PdfTotal)), new(string.Empty),
            new(string.Empty), new(string.Empty),
            new(Formatter.AmountPlain(list.Total.Overdue), list.Total.Overdue.ToDecimal()),
        });
        var filters = Localiser.Text(CreditListStringKeys.PdfFilters, new Dictionary<string, string>
        {
            ["shop"] = shopName(),
            ["date"] = Formatter.BusinessDate(today()),
        });
        // A note is added when the cap cut the list. For example, 350 overdue customers with 200
        // read produces "200 of 350".
        if (list.Total.Count > list.Rows.Count)
        {
            filters += " " + Localiser.Text(CreditListStringKeys.PdfTruncated, new Dictionary<string, string>
            {
                ["shown"] = Formatter.Count(list.Rows.Count),
                ["count"] = Formatter.Count(list.Total.Count),
            });
        }
        return new RecordExportData(
            Localiser.Text(CreditListStringKeys.PdfHeading), filters,
            new[]
            {
                new RecordExportColumn(Localiser.Text(CreditListStringKeys.ColumnCustomer), false),
                new RecordExportColumn(Localiser.Text(CreditListStringKeys.PdfColumnPhone), false),
                new RecordExportColumn(Localiser.Text(CreditListStringKeys.ColumnHowLong), false),
                new RecordExportColumn(Localiser.Text(CreditListStringKeys.ColumnLastMoneyIn), false),
                new RecordExportColumn(Localiser.Text(CreditListStringKeys.ColumnOverdue), true),
            },
            rows);
    }

    /// <summary>Opens the account of the customer the row names.</summary>
    public void OpenAccount(CreditRowViewModel row)
    {
        // OpenAccount acts only on customer rows, so the total row does nothing when opened.
        ArgumentNullException.ThrowIfNull(row);
        if (row.IsCustomer)
        {
            route(CustomerIntent.Account(row.Uid));
        }
    }

    /// <summary>Opens the receive dialog against the customer the row names.</summary>
    public async Task ReceiveFromAsync(CreditRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The row's own permission flag is checked again here, so a command invoked by key cannot
        // open a dialog the row does not offer.
        if (!row.IsCustomer || !row.CanReceive)
        {
            return;
        }
        await Receive.BeginAsync(row.Uid);
        NotifyDialog();
    }

    /// <summary>Opens the refund dialog against the customer the row names.</summary>
    public async Task RefundFromAsync(CreditRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (Refund is null || !row.IsCustomer || !row.CanRefund)
        {
            return;
        }
        await Refund.BeginAsync(row.Uid);
        NotifyDialog();
    }

    /// <summary>Opens the limit dialog against the customer the row names.</summary>
    public async Task EditLimitAsync(CreditRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (!row.IsCustomer || !row.CanEditLimit)
        {
            return;
        }
        await Limit.BeginAsync(row.Uid);
        NotifyDialog();
    }

    /// <summary>Opens the reminder dialog on the named customer, with the message already written out.</summary>
    /// <remarks>
    /// The message names the business, what the customer owes and how much of it is overdue.
    /// </remarks>
    public void Remind(CreditRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var source = row.Source;
        // CanRemind is set from whether the row has either phone. A row without one cannot open
        // the dialog.
        if (source is null || !row.CanRemind)
        {
            return;
        }
        // The source row is kept rather than the row view model, because Rows is replaced on every
        // reload.
        reminding = source;
        remindRefusal = string.Empty;
        remindMessage = Localiser.Text(CreditListStringKeys.RemindMessage, new Dictionary<string, string>
        {
            ["name"] = source.Name,
            ["shop"] = shopName(),
            ["amount"] = Formatter.Amount(source.Balance.Outstanding),
            ["overdue"] = Formatter.Amount(source.Overdue),
        });
        Refresh();
        NotifyDialog();
    }

    /// <summary>
    /// Hands the message to WhatsApp already addressed to the chosen customer, and closes the dialog
    /// only when the handoff succeeds. Returns whether the handoff succeeded.
    /// </summary>
    /// <remarks>
    /// A handoff that fails leaves the dialog open with what was written intact and the failure
    /// said inside it.
    /// </remarks>
    public async Task<bool> OpenWhatsAppAsync()
    {
        var source = reminding;
        if (source is null)
        {
            return false;
        }
        // The canonical phone when there is one, else the phone as typed.
        var addressed = source.CanonicalPhone.Length > 0 ? source.CanonicalPhone : source.Phone;
        // Only a successful handoff closes the dialog. On failure, reminding and the edited
        // message are kept, so the keeper can retry without retyping.
        if (await openWhatsApp(addressed, remindMessage))
        {
            CancelRemind();
            return true;
        }
        remindRefusal = Localiser.Text(CreditListStringKeys.RemindFailed,
            new Dictionary<string, string> { ["phone"] = source.Phone });
        Refresh();
        return false;
    }

    /// <summary>Leaves the dialog without opening WhatsApp and without sending anything.</summary>
    public void CancelRemind()
    {
        reminding = null;
        remindRefusal = string.Empty;
        remindMessage = string.Empty;
        Refresh();
        NotifyDialog();
    }

    /// <summary>Leaves whichever dialog is open without acting; Escape, mirroring the receive dialog's own.</summary>
    public void Dismiss()
    {
        // Only one dialog is closed, checked in this order. Limit comes first because it goes
        // through RequestCancel, which may ask about its staged change.
        if (Limit.IsOpen)
        {
            Limit.RequestCancel();
        }
        else if (Receive.IsOpen)
        {
            Receive.Cancel();
        }
        else if (IsRefundOpen)
        {
            Refund!.Cancel();
        }
        else if (IsRemindOpen)
        {
            CancelRemind();
        }
        // This is raised even when no dialog was open, which is harmless because the notifications
        // only re-read state.
        NotifyDialog();
    }

    /// <summary>Prints the last receipt.</summary>
    public void PrintReceipt() => Receive.PrintReceipt();

    /// <inheritdoc />
    protected override void Resolve()
    {
        TableChrome = TableChromeText.From(Localiser, Formatter);
        SearchPlaceholder = Localiser.Text(CreditListStringKeys.Search);
        SearchName = Localiser.Text(CreditListStringKeys.SearchName);
        SearchClearLabel = Localiser.Text(CreditListStringKeys.SearchClear);
        FindKey = PageKeys.Label(SalesCommand.PageFind);
        Limit.RefreshKeys();
        OwedLabel = Localiser.Text(CreditListStringKeys.TileOwed);
        YouOweLabel = Localiser.Text(CreditListStringKeys.TileYouOwe);
        OverdueLabel = Localiser.Text(CreditListStringKeys.TileOverdue);
        ChipsName = Localiser.Text(CreditListStringKeys.Chips);
        ColumnCustomer = Localiser.Text(CreditListStringKeys.ColumnCustomer);
        ColumnDays0To30 = Localiser.Text(CreditListStringKeys.ColumnDays0To30);
        ColumnDays31To60 = Localiser.Text(CreditListStringKeys.ColumnDays31To60);
        ColumnDays61To90 = Localiser.Text(CreditListStringKeys.ColumnDays61To90);
        ColumnOver90 = Localiser.Text(CreditListStringKeys.ColumnOver90);
        ColumnOwesYou = Localiser.Text(CreditListStringKeys.ColumnOwesYou);
        ColumnLimit = Localiser.Text(CreditListStringKeys.ColumnLimit);
        ColumnHowLong = Localiser.Text(CreditListStringKeys.ColumnHowLong);
        ColumnOverdue = Localiser.Text(CreditListStringKeys.ColumnOverdue);
        ColumnLastMoneyIn = Localiser.Text(CreditListStringKeys.ColumnLastMoneyIn);
        ColumnYouOwe = Localiser.Text(CreditListStringKeys.ColumnYouOwe);
        ColumnLastEntry = Localiser.Text(CreditListStringKeys.ColumnLastEntry);
        ReceiveLabel = Localiser.Text(CreditListStringKeys.RowReceive);
        RemindLabel = Localiser.Text(CreditListStringKeys.RowRemind);
        RefundLabel = Localiser.Text(CreditRefundStringKeys.Button);
        SavePdfLabel = Localiser.Text(CreditListStringKeys.SavePdf);
        PrintReceiptLabel = Localiser.Text(CreditPageStringKeys.PrintReceipt);
        RemindMessageName = Localiser.Text(CreditListStringKeys.RemindMessageName);
        RemindSendsNothing = Localiser.Text(CreditListStringKeys.RemindSendsNothing);
        RemindOpenLabel = Localiser.Text(CreditListStringKeys.RemindOpen);
        CancelLabel = Localiser.Text(CreditPageStringKeys.Cancel);
        EscapeKey = Localiser.Text(CreditPageStringKeys.KeyEscape);
        EnterKey = Localiser.Text(CreditPageStringKeys.KeyEnter);
        // The title and lead depend on the customer being reminded. While no reminder is open,
        // both are empty.
        RemindTitle = reminding is not null
            ? Localiser.Text(CreditListStringKeys.RemindTitle, new Dictionary<string, string> { ["name"] = reminding.Name })
            : string.Empty;
        RemindLead = reminding is not null
            ? Localiser.Text(CreditListStringKeys.RemindLead, new Dictionary<string, string> { ["phone"] = reminding.Phone })
            : string.Empty;
        ResolveTiles();
        ReconcileChips();
        ReconcileRows();
        // The empty text appears only after a result that truly holds nobody. While loading or
        // refused, last is null and the text stays empty, so a refusal never reads as "no money
        // owed".
        EmptyText = last is { Total.Count: 0 }
            ? searched.Length > 0
                ? Localiser.Text(CreditListStringKeys.EmptySearch,
                    new Dictionary<string, string> { ["term"] = searched })
                : Localiser.Text(view switch
                {
                    ReceivablesView.Overdue => CreditListStringKeys.EmptyOverdue,
                    ReceivablesView.YouOwe => CreditListStringKeys.EmptyYouOwe,
                    _ => CreditListStringKeys.EmptyOweYou,
                })
            : string.Empty;
    }

    /// <summary>Resolves the three tiles' figures from the query's totals, or blanks them while the page is refused.</summary>
    private void ResolveTiles()
    {
        // A null last, whether refused or not yet loaded, blanks the tile figures and counts
        // instead of showing zeros.
        var tiles = last?.Tiles;
        if (tiles is null)
        {
            OwedText = OverdueText = YouOweText = string.Empty;
            OwedDescription = OverdueDescription = YouOweDescription = string.Empty;
            return;
        }
        OwedText = Formatter.AmountPlain(tiles.OwedToYou);
        YouOweText = Formatter.AmountPlain(tiles.YouOwe);
        OverdueText = Formatter.AmountPlain(tiles.Overdue);
        OwedDescription = Counted(CreditListStringKeys.TileOwedCount, tiles.OwedCount);
        YouOweDescription = Counted(CreditListStringKeys.TileYouOweCount, tiles.YouOweCount);
        OverdueDescription = Counted(CreditListStringKeys.TileOverdueCount, tiles.OverdueCount);
    }

    /// <summary>
    /// Rebuilds the chips with their counts from the query's totals, and selects the one for the
    /// current view.
    /// </summary>
    /// <remarks>
    /// The counts are blank while the page is refused, exactly as the tiles blank theirs.
    /// </remarks>
    private void ReconcileChips()
    {
        var tiles = last?.Tiles;
        // The flag is cleared in finally, so a throwing localiser or formatter cannot leave chips
        // and paging locked.
        reconciling = true;
        try
        {
            Chips.Clear();
            Chips.Add(new ChipOption(KeyOf(ReceivablesView.OweYou),
                Localiser.Text(CreditListStringKeys.ChipOweYou),
                tiles is null ? string.Empty : Formatter.Count(tiles.OwedCount), StatTone.Warn));
            Chips.Add(new ChipOption(KeyOf(ReceivablesView.Overdue),
                Localiser.Text(CreditListStringKeys.ChipOverdue),
                tiles is null ? string.Empty : Formatter.Count(tiles.OverdueCount), StatTone.Warn));
            Chips.Add(new ChipOption(KeyOf(ReceivablesView.YouOwe),
                Localiser.Text(CreditListStringKeys.ChipYouOwe),
                tiles is null ? string.Empty : Formatter.Count(tiles.YouOweCount), StatTone.Neutral));
            // First is expected to match because KeyOf and ViewOf map each view to a key and back,
            // and all three views are added just above. The selection is written to the field, not
            // the property, so no load starts.
            selectedChip = Chips.First(chip => ViewOf(chip.Key) == view);
        }
        finally
        {
            reconciling = false;
        }
        // This is raised once, after the set is complete, so the selector binds to a chip that is
        // already in Chips.
        Notify(nameof(SelectedChip));
    }

    /// <summary>
    /// Settles the table from the loaded page, or from none while the page is empty or refused.
    /// </summary>
    /// <remarks>
    /// One leading total row carries the view's question and the query's cross-page totals;
    /// the customers on the current page follow it.
    /// </remarks>
    private void ReconcileRows()
    {
        var rows = new List<CreditRowViewModel>();
        var ageing = last;
        // A view that holds nobody gets no total row either, so the table is completely empty and
        // the empty text stands alone.
        if (ageing is null || ageing.Total.Count == 0)
        {
            Rows.ReplaceAll(rows);
            return;
        }
        // Permissions are read once per rebuild from the dialogs, not once per row.
        var canReceive = Receive.CanReceiveMoney;
        var canRefund = Refund?.CanRefund ?? false;
        var canLimit = Limit.CanEditCredit;
        var none = Localiser.Text(CreditListStringKeys.Nothing);
        var total = ageing.Total;
        // The total row uses Guid.Empty and IsCustomer false. OpenAccount and the dialog commands
        // check IsCustomer, so they never act on this row.
        rows.Add(new CreditRowViewModel(
            Guid.Empty, true,
            Counted(searched.Length > 0 ? CreditListStringKeys.TotalFound
                : view is ReceivablesView.Overdue ? CreditListStringKeys.TotalOverdue
                : view is ReceivablesView.YouOwe ? CreditListStringKeys.TotalYouOwe
                : CreditListStringKeys.TotalOweYou, total.Count),
            string.Empty,
            Figure(total.Days0To30, none), Figure(total.Days31To60, none),
            Figure(total.Days61To90, none), Figure(total.Over90, none),
            Formatter.AmountPlain(total.Balance), Formatter.AmountPlain(total.Overdue),
            string.Empty, string.Empty, false, string.Empty, string.Empty,
            // The shared payable tone: a debt reads the way every payable figure in the app reads.
            view == ReceivablesView.YouOwe ? BalanceDirection.YouOwe : BalanceDirection.OwesYou,
            false, false, false, Source: null));
        foreach (var row in ageing.Rows)
        {
            rows.Add(new CreditRowViewModel(
                row.CustomerUid, false, row.Name, row.Phone, Figure(row.Days0To30, none),
                Figure(row.Days31To60, none), Figure(row.Days61To90, none),
                Figure(row.Over90, none), Formatter.AmountPlain(row.Balance.Amount),
                Formatter.AmountPlain(row.Overdue),
                row.Limit is { } limit ? Formatter.AmountPlain(limit)
                    : Localiser.Text(CreditPageStringKeys.LimitNone),
                row.OldestDays is { } days ? DaysText(days) : string.Empty,
                row.OldestDays is > 30,
                row.LastMoneyIn is { } lastIn ? Formatter.DateAndTime(lastIn)
                    : Localiser.Text(CreditListStringKeys.Never),
                Formatter.DateAndTime(row.LastEntry),
                // Money you owe the customer prints in the shared payable tone —
                // an owed amount reads the way every payable figure in the app reads.
                row.Balance.Direction switch
                {
                    CustomerBalance.CustomerOwes => BalanceDirection.OwesYou,
                    CustomerBalance.ShopOwes => BalanceDirection.YouOwe,
                    _ => BalanceDirection.Clear,
                },
                canReceive && row.Balance.Direction == CustomerBalance.CustomerOwes,
                row.Phone.Length > 0 || row.CanonicalPhone.Length > 0,
                canLimit,
                Source: row,
                ReceiveLabel: ReceiveLabel, RemindLabel: RemindLabel,
                // Refundable is a customer with a credit to put back.
                CanRefund: canRefund && row.Balance.Direction == CustomerBalance.ShopOwes,
                RefundLabel: RefundLabel));
        }
        Rows.ReplaceAll(rows);
    }

    /// <summary>What fills a bucket's cell: its balance, or the column's own dash at nothing.</summary>
    private string Figure(Core.Monetary.Money amount, string dash) =>
        amount.IsZero ? dash : Formatter.AmountPlain(amount);

    /// <summary>
    /// A count placed in a prose line, labelled by how many it counts.
    /// </summary>
    private string Counted(ResourceKey countKey, int count) =>
        Localiser.Plural(countKey, count,
            new Dictionary<string, string> { ["count"] = Formatter.Count(count) });

    /// <summary>
    /// A run of days, always agreeing with the count's own plural rather than hard-coding "s".
    /// </summary>
    private string DaysText(int days) =>
        Counted(CreditListStringKeys.Days, days);

    /// <summary>Tells the bindings the dialog opened or closed; the others are notified where they change.</summary>
    private void NotifyDialog()
    {
        Notify(nameof(IsAnyDialogOpen));
        Notify(nameof(DialogPlacement));
        Notify(nameof(DialogWidth));
        Notify(nameof(DialogAccessibleName));
        // IsRemindOpen and CanPrintReceipt are raised here with the dialog state, because a
        // receipt becomes printable when the receive dialog completes.
        Notify(nameof(IsRemindOpen));
        Notify(nameof(CanPrintReceipt));
    }

    /// <summary>The stable identity a chip carries: a key, so neither the language nor the data decides it.</summary>
    private static string KeyOf(ReceivablesView list) => list switch
    {
        ReceivablesView.Overdue => "overdue",
        ReceivablesView.YouOwe => "you-owe",
        _ => "owe-you",
    };

    /// <summary>What a chip's key means to the query.</summary>
    private static ReceivablesView ViewOf(string key) => key switch
    {
        "overdue" => ReceivablesView.Overdue,
        "you-owe" => ReceivablesView.YouOwe,
        _ => ReceivablesView.OweYou,
    };
}
