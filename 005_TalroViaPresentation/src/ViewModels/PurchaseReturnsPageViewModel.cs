/*
 * Runs the supplier returns page as one view model with three surfaces, picked by the surface
 * field: a paged and filtered list, an editor that builds one return against one bill, and a
 * read-only view of a saved return. Every read and the save go through guarded operations called
 * with an actor from the actor source, and any verdict other than Executed becomes a localised
 * refusal. LoadAsync fills the filter choices, then reads the list, then acts on any route filed
 * earlier by Take. In the editor, the flow is supplier, then bill, then typed or scanned
 * quantities; ResolvePreview prices them and SaveAsync records the return and opens the saved
 * document. The reconciling and editorReconciling flags stop the picker setters from reacting
 * while this code rebuilds their collections itself.
 */
namespace TalroVia.Presentation.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using FluentIcons.Common;

using TalroVia.Application.Catalog;
using TalroVia.Application.Input;
using TalroVia.Application.Network;
using TalroVia.Application.Procurement;
using TalroVia.Application.PurchaseDocuments;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;

/// <summary>
/// The supplier returns page, under the purchases pages (<see cref="NavigationDestination.PurchasesReturns"/>).
///
/// <see cref="PurchaseReturnsSurface.List"/> shows the summary tiles (sent back this month, what is listed),
/// the filters (search, supplier, reason, date) and the paged returns table, read through a guarded
/// <see cref="PurchaseReturnQuery"/> (refusals lead).
/// <see cref="PurchaseReturnsSurface.Editor"/> (for those who may return goods) picks a supplier, one of their
/// bills with something left to send back and a reason, takes a quantity per bill line (typed or scanned),
/// prices what leaves and says how the return moves the supplier's balance; Save goes through
/// <see cref="RecordPurchaseReturnOperation"/>, and a refusal that changed the bill reloads what can still go back.
/// Escape and Back leave; typed work asks first.
/// <see cref="PurchaseReturnsSurface.Document"/> shows one saved return read-only, with links to its bill and
/// supplier and Print through <see cref="IPurchaseDocumentPdf"/> and <see cref="IPurchaseDocumentFiles"/>.
/// </summary>
[EditionFeature(Feature.Purchases)]
public sealed class PurchaseReturnsPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDraftSource
{
	/// <summary>
	/// Rows per list page. The query offset is pageIndex times this, so page index 2 reads rows 50
	/// to 74.
	/// </summary>
	public const int PageSize = 25;

	/// <summary>The editor's bill choices: the supplier's newest priced bills with something left to send back.</summary>
	public const int BillLimit = 100;

	/// <summary>
	/// The guarded reads used here are List, Detail, Bills and Bill. Each is called with an actor
	/// and answers with a verdict and, when executed, a result.
	/// </summary>
	private readonly PurchaseReturnReadOperations reads;
	/// <summary>
	/// The guarded save. Its own verdict is checked first, then the outcome's Applied flag and
	/// PurchaseReturnVerdict.
	/// </summary>
	private readonly RecordPurchaseReturnOperation record;
	private readonly IActorSource actors;
	private readonly IPermissionSet permissions;
	/// <summary>
	/// Synchronous lookups: suppliers, reasons, unit names, the user's name, a supplier's net
	/// balance and the product behind a scanned code.
	/// </summary>
	private readonly IPurchaseReturnsPageSources sources;
	private readonly IPurchaseDocumentPdf pdf;
	private readonly IPurchaseDocumentFiles files;
	/// <summary>
	/// Called at print time, so each printed note carries the business details current at that
	/// moment.
	/// </summary>
	private readonly Func<PurchaseDocumentBusiness> business;
	private readonly INotifier notifier;
	/// <summary>
	/// Returns whether the route was taken. OpenSupplier and OpenBill pass that answer back to the
	/// view.
	/// </summary>
	private readonly Func<PurchasesIntent, bool> route;
	private readonly Func<NavigationDestination, bool> canNavigate;
	/// <summary>
	/// Gives the business day for the month tile's first day and for the date in the editor's
	/// aside.
	/// </summary>
	private readonly Func<DateOnly> today;
	private readonly Func<DateTimeOffset> now;
	private readonly Currency currency;
	/// <summary>
	/// Optional. When it is null, a NotCoordinator refusal is worded as if the standing were Solo.
	/// </summary>
	private readonly IWriteOwnershipQuery? writeOwnership;
	private readonly DraftLeaveGuard? draftLeave;
	/// <summary>
	/// Optional factory for the save's client key. Without it, clientKey stays null and saves carry
	/// no key.
	/// </summary>
	private readonly Func<Guid>? newClientKey;
	/// <summary>
	/// Created at the first save attempt of a return and cleared only by ResetEditor, so each retry
	/// of the same return sends the same key.
	/// </summary>
	private Guid? clientKey;
	/// <summary>
	/// The registration with draftLeave while the page is shown. OnShown creates it and OnHidden
	/// disposes it.
	/// </summary>
	private IDisposable? draftRegistration;

	/// <summary>The page behind the remembered filter, so a filter change can keep it on screen.</summary>
	private PurchaseReturnListPage? last;

	/// <summary>List refresh generation: only the newest completed question paints rows, so a fast filter
	/// change can never land a stale page (matches the priced lists' discipline).</summary>
	private int listVersion;

	/// <summary>A route waiting for the page to load: a new return or a return to show.</summary>
	private PurchasesIntent? pending;

	/// <summary>
	/// The list is the starting surface. Only BeginNewAsync, OpenDocumentAsync and DropEditor
	/// change it.
	/// </summary>
	private PurchaseReturnsSurface surface = PurchaseReturnsSurface.List;
	/// <summary>
	/// The list's refusal text. When it is not empty, IsRefused hides both the table and the
	/// filters.
	/// </summary>
	private string refusal = string.Empty;
	private int pageIndex;
	private string searchText = string.Empty;
	/// <summary>
	/// True while LoadFilterChoicesAsync rebuilds the filter collections, so filter setters hit
	/// during the rebuild do not start reloads.
	/// </summary>
	private bool reconciling;
	private PurchaseReturnChoice? selectedSupplierFilter;
	private PurchaseReturnReasonChoice? selectedReasonFilter;
	private PurchaseReturnDetail? document;
	private PurchaseReturnChoice? selectedSupplier;
	private PurchaseReturnChoice? selectedBill;
	private PurchaseReturnReasonChoice? selectedReason;
	/// <summary>
	/// The loaded bill. Its default value has an empty BillUid, which is what HasBill tests for, so
	/// default means no bill.
	/// </summary>
	private ReturnableBill currentBill;
	/// <summary>
	/// The supplier's net balance, read only when CanSeeBalance holds. In the document view, a
	/// positive value reads as the supplier owing the shop.
	/// </summary>
	private Money? supplierNet;
	/// <summary>
	/// Rebuilt by ResolvePreview on every editor resolve. Priced.Applied being true is the gate for
	/// CanSave and SaveAsync.
	/// </summary>
	private PurchaseReturnPreview? preview;
	private bool isBusy;
	/// <summary>
	/// Stops the editor's picker setters from starting loads while the code changes the selections
	/// or their collections.
	/// </summary>
	private bool editorReconciling;
	/// <summary>
	/// How many lines carry a positive quantity. The summary shows it for a loaded bill even before
	/// pricing succeeds.
	/// </summary>
	private int typedLineCount;
	/// <summary>
	/// Read together with the filter choices, and shown in the editor's aside.
	/// </summary>
	private string userName = string.Empty;

	public ObservableCollection<PurchaseReturnChoice> SupplierFilters { get; } = [];
	public ObservableCollection<PurchaseReturnReasonChoice> ReasonFilters { get; } = [];

	public Symbol EmptyGlyph { get; } = Symbol.ArrowUndo;

	/// <summary>
	/// Replaced as a whole from the last page on each reconcile, and cleared when there is no page.
	/// </summary>
	public BatchCollection<PurchaseReturnListRowViewModel> Rows { get; } = [];

	/// <summary>
	/// Empty whenever there is no page, including after a refusal handled by ResolveTiles.
	/// </summary>
	public IReadOnlyList<SummaryTileItem> Tiles { get; private set; } = [];

	public string SearchPlaceholder { get; private set; } = string.Empty;

	public string SearchName { get; private set; } = string.Empty;

	public string SearchClearLabel { get; private set; } = string.Empty;

	public string FindKey { get; private set; } = string.Empty;

	public string NewLabel { get; private set; } = string.Empty;

	public string NewKey { get; private set; } = string.Empty;

	public string SupplierFilterLabel { get; private set; } = string.Empty;

	public string ReasonFilterLabel { get; private set; } = string.Empty;

	public string DateFilterLabel { get; private set; } = string.Empty;

	public string CalendarLabel { get; private set; } = string.Empty;

	public string Caption { get; private set; } = string.Empty;

	public string FilteredEmpty { get; private set; } = string.Empty;

	public string EmptyHeading { get; private set; } = string.Empty;

	public string EmptyText { get; private set; } = string.Empty;

	public string EmptyAction { get; private set; } = string.Empty;

	public string ColumnReturn { get; private set; } = string.Empty;

	public string ColumnSupplier { get; private set; } = string.Empty;

	public string ColumnWhy { get; private set; } = string.Empty;

	public string ColumnWhatWent { get; private set; } = string.Empty;

	public string ColumnGot { get; private set; } = string.Empty;

	public string ColumnWorth { get; private set; } = string.Empty;

	public string ColumnBy { get; private set; } = string.Empty;

	/// <summary>The open document's lines, second pages behind Load More (grid doctrine).</summary>
	public PagedRows<PurchaseReturnDocumentLineViewModel> DocumentPaging { get; } = new();

	public string DocumentNumber { get; private set; } = string.Empty;

	public string DocumentStatus { get; private set; } = string.Empty;

	public string DocumentAside { get; private set; } = string.Empty;

	/// <summary>The detail facts: supplier, why, note, what was got and what it was taken off.</summary>
	public ObservableCollection<IdentityCell> DocumentFacts { get; } = [];

	public string DetailsHeading { get; private set; } = string.Empty;

	public string DocumentLinesHeading { get; private set; } = string.Empty;

	public string DocumentLinesCount { get; private set; } = string.Empty;

	public string ColumnSentBack { get; private set; } = string.Empty;

	public string PrintLabel { get; private set; } = string.Empty;

	public string StockWentLabel { get; private set; } = string.Empty;

	public string StockWentText { get; private set; } = string.Empty;

	public string DocumentWorthLabel { get; private set; } = string.Empty;

	public string DocumentWorthText { get; private set; } = string.Empty;

	public string BalanceLabel { get; private set; } = string.Empty;

	public string BalanceText { get; private set; } = string.Empty;

	public string DocumentFooterText { get; private set; } = string.Empty;

	public string DocumentFooterNote { get; private set; } = string.Empty;

	public string OpenSupplierLabel { get; private set; } = string.Empty;

	public string OpenBillLabel { get; private set; } = string.Empty;

	/// <summary>The picked supplier's bills with something left to send back, as the read returned them.</summary>
	private readonly List<ReturnableBillChoice> billOptions = [];

	private string note = string.Empty;
	private string scanText = string.Empty;
	private string reasonMessage = string.Empty;
	private string editorRefusal = string.Empty;

	public ObservableCollection<PurchaseReturnChoice> SupplierChoices { get; } = [];

	public ObservableCollection<PurchaseReturnChoice> BillChoices { get; } = [];

	public ObservableCollection<PurchaseReturnReasonChoice> ReasonChoices { get; } = [];

	/// <summary>The bill's lines: name, the quantity back, and what is priced once there is something typed.</summary>
	public ObservableCollection<ReturnLineRowViewModel> Lines { get; } = [];

	/// <summary>
	/// The balance sentence followed by the stock sentence. It stays empty until the preview
	/// prices.
	/// </summary>
	public string Sentence { get; private set; } = string.Empty;

	/// <summary>
	/// Positive by default, and set from the balance kind in ResolveSentence.
	/// </summary>
	public InlineNoticeTone SentenceTone { get; private set; } = InlineNoticeTone.Positive;

	/// <summary>
	/// Filled only when the supplier will end up owing the shop.
	/// </summary>
	public string ReceivableLine { get; private set; } = string.Empty;

	public string LinesCountText { get; private set; } = string.Empty;

	public string PiecesText { get; private set; } = string.Empty;

	public string WorthText { get; private set; } = string.Empty;

	public string EditorTitle { get; private set; } = string.Empty;

	public string EditorStatus { get; private set; } = string.Empty;

	public string EditorAside { get; private set; } = string.Empty;

	public string BackLabel { get; private set; } = string.Empty;

	public string LinesHeading { get; private set; } = string.Empty;

	public string WhatHappensHeading { get; private set; } = string.Empty;

	public string SupplierLabel { get; private set; } = string.Empty;

	public string SupplierPlaceholder { get; private set; } = string.Empty;

	public string BillLabel { get; private set; } = string.Empty;

	public string BillPlaceholder { get; private set; } = string.Empty;

	public string ReasonLabel { get; private set; } = string.Empty;

	public string ReasonPlaceholder { get; private set; } = string.Empty;

	public string NoteLabel { get; private set; } = string.Empty;

	public string NoBillsText { get; private set; } = string.Empty;

	public string NothingLeftText { get; private set; } = string.Empty;

	public string ScanPlaceholder { get; private set; } = string.Empty;

	public string ScanName { get; private set; } = string.Empty;

	public string ScanClearLabel { get; private set; } = string.Empty;

	public string ScanKeyText { get; private set; } = string.Empty;

	public string ColumnProduct { get; private set; } = string.Empty;

	public string ColumnSendingBack { get; private set; } = string.Empty;

	public string ColumnCostEach { get; private set; } = string.Empty;

	public string ColumnLineWorth { get; private set; } = string.Empty;

	public string LinesEmpty { get; private set; } = string.Empty;

	public string SummaryLinesLabel { get; private set; } = string.Empty;

	public string SummaryPiecesLabel { get; private set; } = string.Empty;

	public string SummaryWorthLabel { get; private set; } = string.Empty;

	public string CapNote { get; private set; } = string.Empty;

	public string SentenceEmpty { get; private set; } = string.Empty;

	public string SaveLabel { get; private set; } = string.Empty;

	public string SaveKey { get; private set; } = string.Empty;

	public string CancelLabel { get; private set; } = string.Empty;

	public string EscapeKey { get; private set; } = string.Empty;

	public PurchaseReturnsPageViewModel(
		ILocaliser localiser,
		IValueFormatter formatter,
		PurchaseReturnReadOperations reads,
		RecordPurchaseReturnOperation record,
		IActorSource actors,
		IPermissionSet permissions,
		IPurchaseReturnsPageSources sources,
		IPurchaseDocumentPdf pdf,
		IPurchaseDocumentFiles files,
		Func<PurchaseDocumentBusiness> business,
		INotifier notifier,
		Func<PurchasesIntent, bool> route,
		Func<NavigationDestination, bool> canNavigate,
		Func<DateOnly> today,
		Func<DateTimeOffset> now,
		Currency currency,
		IWriteOwnershipQuery? writeOwnership = null,
		DraftLeaveGuard? draftLeave = null,
		Func<DayOfWeek>? firstDayOfWeek = null,
		Func<Guid>? newClientKey = null)
	{
		// Only the required collaborators are checked. The optional ones at the end may be null,
		// and every use of them allows for that.
		ArgumentNullException.ThrowIfNull(localiser);
		ArgumentNullException.ThrowIfNull(formatter);
		ArgumentNullException.ThrowIfNull(reads);
		ArgumentNullException.ThrowIfNull(record);
		ArgumentNullException.ThrowIfNull(actors);
		ArgumentNullException.ThrowIfNull(permissions);
		ArgumentNullException.ThrowIfNull(sources);
		ArgumentNullException.ThrowIfNull(pdf);
		ArgumentNullException.ThrowIfNull(files);
		ArgumentNullException.ThrowIfNull(business);
		ArgumentNullException.ThrowIfNull(notifier);
		ArgumentNullException.ThrowIfNull(route);
		ArgumentNullException.ThrowIfNull(canNavigate);
		ArgumentNullException.ThrowIfNull(today);
		ArgumentNullException.ThrowIfNull(now);

		Localiser = localiser;
		Formatter = formatter;
		this.reads = reads;
		this.record = record;
		this.actors = actors;
		this.permissions = permissions;
		this.sources = sources;
		this.pdf = pdf;
		this.files = files;
		this.business = business;
		this.notifier = notifier;
		this.route = route;
		this.canNavigate = canNavigate;
		this.today = today;
		this.now = now;
		this.currency = currency;
		this.writeOwnership = writeOwnership;
		this.draftLeave = draftLeave;
		this.newClientKey = newClientKey;

		// The shared question is handed DropEditor. Any change on the question re-notifies every
		// binding through an empty property name, so IsLeaveOpen stays current.
		LeaveQuestion = new DraftLeaveQuestion(localiser, DropEditor);
		LeaveQuestion.PropertyChanged += (_, _) => Notify(string.Empty);

		DateRule = InputRules.Date(formatter.Profile);
		Affix = MoneyAffix.From(formatter);

		// Applying a date range returns the list to its first page and starts a reload without
		// awaiting it.
		Duration = PurchaseDateFilter.Create(localiser, formatter, today, firstDayOfWeek);
		Duration.Applied += (_, _) =>
		{
			pageIndex = 0;
			_ = LoadListAsync();
		};

		// The screen is null because this page has no sale shortcut; only Find, New and Save are
		// bound.
		PageKeys = new PageKeys(localiser, null, SalesCommand.PageFind, SalesCommand.PageNew, SalesCommand.PageSave);
		// Resolved at the end of construction, so every label and TableChrome, which is declared
		// null! until then, is set before the first binding.
		Resolve();
	}

	public PageKeys PageKeys { get; }

	public ILocaliser Localiser { get; }

	public IValueFormatter Formatter { get; }

	public MoneyAffix Affix { get; }

	/// <summary>How dates on this page are written: the list's range boxes bind it.</summary>
	public IInputRule DateRule { get; }

	public TableChromeText TableChrome { get; private set; } = null!;

	public PurchaseReturnsSurface Surface => surface;

	public bool IsList => surface == PurchaseReturnsSurface.List;

	public bool IsEditor => surface == PurchaseReturnsSurface.Editor;

	public bool IsDocument => surface == PurchaseReturnsSurface.Document;

	/// <summary>
	/// Gates BeginNewAsync, the empty state's New action in Resolve, and CanSave.
	/// </summary>
	public bool CanReturn => permissions.Has(Permissions.PurchaseReturnGoods);

	/// <summary>The cost column and the worth: granted exactly when <see cref="Permissions.ProductViewCost"/> is held.</summary>
	public bool ShowsCost => permissions.Has(Permissions.ProductViewCost);

	/// <summary>What the supplier owes now or is owed: shown only when <see cref="Permissions.SupplierViewBalance"/> is held.</summary>
	public bool CanSeeBalance => permissions.Has(Permissions.SupplierViewBalance);

	/// <summary>
	/// The list refusal only. Editor refusals live in EditorRefusal.
	/// </summary>
	public string Refusal => refusal;

	public bool IsRefused => refusal.Length > 0;

	/// <summary>The shared discard question: one Leave button drops whatever was typed.</summary>
	public DraftLeaveQuestion LeaveQuestion { get; }

	public bool IsLeaveOpen => LeaveQuestion.IsOpen;

	public string RequiredText => Localiser.Text(CommonStringKeys.Required);

	/// <summary>
	/// A null value or the current one is ignored, so a binding that clears the combo box cannot
	/// drop the filter. Any real change goes back to page 0 and reloads, unless the choices are
	/// being rebuilt.
	/// </summary>
	public PurchaseReturnChoice? SelectedSupplierFilter
	{
		get => selectedSupplierFilter;
		set
		{
			if (value is null || Equals(value, selectedSupplierFilter))
			{
				return;
			}

			selectedSupplierFilter = value;
			if (!reconciling)
			{
				pageIndex = 0;
				_ = LoadListAsync();
			}
		}
	}

	/// <summary>
	/// Same rules as the supplier filter. Its "All" entry carries an empty reason rather than a
	/// null key.
	/// </summary>
	public PurchaseReturnReasonChoice? SelectedReasonFilter
	{
		get => selectedReasonFilter;
		set
		{
			if (value is null || Equals(value, selectedReasonFilter))
			{
				return;
			}

			selectedReasonFilter = value;
			if (!reconciling)
			{
				pageIndex = 0;
				_ = LoadListAsync();
			}
		}
	}

	/// <summary>The date filter: All dates or a picked range.</summary>
	public DurationPickerViewModel Duration { get; }

	/// <summary>
	/// With any date picked, both bounds are null and the query reads every date.
	/// </summary>
	private DateOnly? FromDate => Duration.IsAnyDate ? null : Duration.Selection.Range.From;

	private DateOnly? ToDate => Duration.IsAnyDate ? null : Duration.Selection.Range.To;

	/// <summary>
	/// Null becomes empty, and text that is equal by ordinal comparison is ignored.
	/// </summary>
	public string SearchText
	{
		get => searchText;
		set
		{
			var text = value ?? string.Empty;
			if (string.Equals(text, searchText, StringComparison.Ordinal))
			{
				return;
			}

			// Only clearing the box reloads at once, so removing a search shows every return again
			// straight away.
			var becameEmpty = text.Length == 0;
			searchText = text;
			if (becameEmpty)
			{
				pageIndex = 0;
				_ = LoadListAsync();
			}
			// Filtering happens when the cashier confirms with Find: the page filters nothing per keystroke.
		}
	}

	public int PageIndex
	{
		get => pageIndex;
		set
		{
			// Clamped into the pages that exist. With 60 rows there are 3 pages, so setting 7
			// lands on index 2; a value equal to the current one does not reload.
			var clamped = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
			if (clamped != pageIndex)
			{
				pageIndex = clamped;
				_ = LoadListAsync();
			}
		}
	}

	/// <summary>
	/// Rounds up, so 60 rows at 25 per page give 3 pages. No page or zero rows still count as one
	/// page, so the clamp range never goes negative.
	/// </summary>
	public int PageCount => last is null ? 1 : Math.Max(1, (int)Math.Ceiling(last.TotalCount / (double)PageSize));

	public int TotalRows => last?.TotalCount ?? 0;

	/// <summary>
	/// The "All" entries count as no filter: the supplier one has a null key and the reason one an
	/// empty reason. Search is trimmed, so blanks alone do not filter.
	/// </summary>
	public bool IsFiltered =>
		searchText.Trim().Length > 0
		|| selectedSupplierFilter?.Key is not null
		|| selectedReasonFilter?.Reason is { Length: > 0 }
		|| !Duration.IsAnyDate;

	/// <summary>
	/// True only when nothing exists at all: a read page with zero rows, no filter and no refusal.
	/// A filtered empty list shows the table's filtered-empty text instead.
	/// </summary>
	public bool IsEmptyShop => last is not null && last.TotalCount == 0 && !IsFiltered && !IsRefused;

	public bool ShowsTable => last is not null && !IsEmptyShop && !IsRefused;

	/// <summary>
	/// Filters stay visible on an empty filtered list, so the cashier can widen the search again.
	/// </summary>
	public bool ShowsFilters => last is not null && !IsRefused;

	/// <summary>Files a route for this page's next load: a new return (optionally for a bill) or a return to show.</summary>
	public void Take(PurchasesIntent intent)
	{
		// Other intent kinds are ignored. A second route before the load replaces the first.
		if (intent is { Kind: PurchasesIntentKind.NewReturn or PurchasesIntentKind.ShowReturn })
		{
			pending = intent;
		}
	}

	public async Task LoadAsync(CancellationToken cancellationToken = default)
	{
		// Filter choices come first, so the list query sees filters reconciled against the fresh
		// supplier and reason lists.
		await LoadFilterChoicesAsync(cancellationToken).ConfigureAwait(true);
		await LoadListAsync(cancellationToken).ConfigureAwait(true);
		if (pending is null)
		{
			return;
		}

		// The route is cleared before it is acted on, so a later load cannot replay it.
		var carried = pending;
		pending = null;

		if (carried is { Kind: PurchasesIntentKind.NewReturn })
		{
			// A NewReturn without a document uid opens a blank form; with one, the form is filled
			// for that bill.
			await BeginNewAsync(billUid: carried.DocumentUid, cancellationToken).ConfigureAwait(true);
		}
		else if (carried is { Kind: PurchasesIntentKind.ShowReturn, DocumentUid: { } returnUid })
		{
			await OpenDocumentAsync(returnUid, cancellationToken).ConfigureAwait(true);
		}
	}

	public async Task RefreshAsync(CancellationToken cancellationToken = default)
	{
		await LoadFilterChoicesAsync(cancellationToken).ConfigureAwait(true);
		await LoadListAsync(cancellationToken).ConfigureAwait(true);
	}

	// ------------------------------------------------------------------ IDraftSource / IPageLifecycle

	NavigationDestination IDraftSource.Destination => NavigationDestination.PurchasesReturns;

	/// <summary>Dirty exactly while the editor holds typed work; the list and document surfaces never are.</summary>
	bool IDraftSource.IsDirty => surface == PurchaseReturnsSurface.Editor && HasWork;

	void IDraftSource.AskToLeave(Action proceed) => LeaveQuestion.Ask(proceed);

	void IPageLifecycle.OnShown(bool firstTime)
	{
		// Registers once per showing. The ??= keeps a second OnShown from adding another
		// registration.
		draftRegistration ??= draftLeave?.Register(this);
		if (!firstTime)
		{
			// Back from a drill-through: the kept page re-reads its filters and list.
			KeptPageRefresh.RunAsync(() => RefreshAsync());
		}
	}

	void IPageLifecycle.OnHidden()
	{
		// Leaving the page drops its draft registration; a hidden page is never asked about
		// leaving.
		draftRegistration?.Dispose();
		draftRegistration = null;
	}

	// ------------------------------------------------------------------ List

	public async Task LoadListAsync(CancellationToken cancellationToken = default)
	{
		// Each call takes a new generation number. The stale check below compares against it after
		// the read.
		var version = ++listVersion;
		// Blank search and the "All" choices become nulls, so the query filters only on what the
		// cashier actually chose.
		// The month tile counts from the first of this month, whatever the list is narrowed to.
		var now = today();
		var query = new PurchaseReturnQuery
		{
			MonthFrom = new DateOnly(now.Year, now.Month, 1),
			Search = searchText.Trim(),
			SupplierUid = selectedSupplierFilter?.Key,
			Reason = selectedReasonFilter is { Reason.Length: > 0 } reason ? reason.Reason : string.Empty,
			From = FromDate,
			To = ToDate,
			Offset = pageIndex * PageSize,
			Limit = PageSize,
		};

		// The override rule.
		var actor = actors.BeginActionAs();
		// The read is awaited with ConfigureAwait(true), so the fields and collections below are
		// touched on the captured context.
		var outcome = await reads.List.InvokeAsync(actor, query, cancellationToken).ConfigureAwait(true);

		// A newer question can have started while this read ran: its page is current, this one is stale.
		if (version != listVersion)
		{
			return;
		}

		// A refused read forgets the page, empties the rows and stores the refusal, which hides
		// the table and the filters.
		if (outcome.Verdict != GuardVerdict.Executed)
		{
			last = null;
			ReconcileRows();
			refusal = RefusalFor(outcome.Verdict);
			Refresh();
			return;
		}

		// Result is read with ! because an executed verdict is taken to carry a page.
		last = outcome.Result!;

		refusal = string.Empty;
		// The kept page can now lie past the end. For example, index 2 with only 30 rows left
		// gives 2 pages, so the index drops to 1 and the list reads again under a newer
		// generation. Index 0 never steps back.
		if (pageIndex > 0 && pageIndex >= PageCount)
		{
			pageIndex = PageCount - 1;
			await LoadListAsync(cancellationToken).ConfigureAwait(true);
			return;
		}

		ReconcileRows();
		ResolveTiles();
		Refresh();
	}

	public Task OpenAsync(PurchaseReturnListRowViewModel row, CancellationToken cancellationToken = default)
	{
		// A list row only supplies the uid. The document is always read fresh.
		ArgumentNullException.ThrowIfNull(row);
		return OpenDocumentAsync(row.Uid, cancellationToken);
	}

	public Task BackToListAsync(CancellationToken cancellationToken = default)
	{
		// Drops the editor or document without asking. Callers that must ask about typed work,
		// such as Escape and LeaveEditorAsync, check HasWork first.
		DropEditor();
		return LoadListAsync(cancellationToken);
	}

	private void DropEditor()
	{
		// Resets the editor and forgets the open document, so neither surface keeps stale state
		// for its next use.
		surface = PurchaseReturnsSurface.List;
		ResetEditor();
		document = null;
		Refresh();
	}

	/// <summary>Escape backs out: closes the leave question, or leaves the editor or the document.</summary>
	public bool Escape()
	{
		// The open question takes Escape first. On the list surface this returns false, so the key
		// is left to whoever called.
		if (LeaveQuestion.IsOpen)
		{
			LeaveQuestion.Dismiss();
			return true;
		}

		switch (surface)
		{
			case PurchaseReturnsSurface.Editor:
				// Escape still asks when there is work, like every other screen.
				if (HasWork)
				{
					// Typed work goes through the leave question rather than being dropped.
					_ = LeaveEditorAsync();
				}
				else
				{
					_ = BackToListAsync();
				}

				return true;

			case PurchaseReturnsSurface.Document:
				_ = BackToListAsync();
				return true;
		}

		return false;
	}

	/// <summary>Clicking the returned supplier: into Suppliers at this record.</summary>
	public bool OpenSupplier() =>
		document is { } detail && CanOpenSupplier && route(PurchasesIntent.Supplier(detail.SupplierUid));

	/// <summary>Clicking the returned bill: a drill-through back to it.</summary>
	public bool OpenBill() => document is { } detail && CanOpenBill && route(PurchasesIntent.Bill(detail.BillUid));

	public bool CanOpenSupplier => canNavigate(NavigationDestination.PurchasesSuppliers);

	public bool CanOpenBill => canNavigate(NavigationDestination.PurchasesBills);

	protected override void Resolve()
	{
		// Rebuilds every text, row, tile, editor figure and document fact from the current fields,
		// so a language change redraws the whole page.
		TableChrome = TableChromeText.From(Localiser, Formatter);

		SearchPlaceholder = Localiser.Text(PurchaseReturnsStringKeys.Search);
		SearchName = Localiser.Text(PurchaseReturnsStringKeys.SearchName);
		SearchClearLabel = Localiser.Text(PurchaseReturnsStringKeys.SearchClear);
		FindKey = PageKeys.Label(SalesCommand.PageFind);
		NewLabel = Localiser.Text(PurchaseReturnsStringKeys.New);
		NewKey = PageKeys.Label(SalesCommand.PageNew);
		SupplierFilterLabel = Localiser.Text(PurchaseReturnsStringKeys.FilterSupplier);
		ReasonFilterLabel = Localiser.Text(PurchaseReturnsStringKeys.FilterReason);
		DateFilterLabel = Localiser.Text(PurchaseReturnsStringKeys.FilterDate);
		CalendarLabel = Localiser.Text(StockStringKeys.DateOpenCalendar);
		ColumnReturn = Localiser.Text(PurchaseReturnsStringKeys.ColumnReturn);
		ColumnSupplier = Localiser.Text(PurchaseReturnsStringKeys.ColumnSupplier);
		ColumnWhy = Localiser.Text(PurchaseReturnsStringKeys.ColumnWhy);
		ColumnWhatWent = Localiser.Text(PurchaseReturnsStringKeys.ColumnWhatWent);
		ColumnGot = Localiser.Text(PurchaseReturnsStringKeys.ColumnGot);
		ColumnWorth = Localiser.Text(PurchaseReturnsStringKeys.ColumnWorth);
		ColumnBy = Localiser.Text(PurchaseReturnsStringKeys.ColumnBy);
		FilteredEmpty = Localiser.Text(PurchaseReturnsStringKeys.EmptyFiltered);
		EmptyHeading = Localiser.Text(PurchaseReturnsStringKeys.EmptyHeading);
		EmptyText = Localiser.Text(PurchaseReturnsStringKeys.EmptyText);
		// Without the return permission, the empty state offers no New action.
		EmptyAction = CanReturn ? NewLabel : string.Empty;
		// Counts the last read's total, or 0 before any read.
		Caption = Counted(PurchaseReturnsStringKeys.Caption, last?.TotalCount ?? 0);

		ReconcileFilters();
		ReconcileRows();
		ResolveTiles();
		ResolveEditor();
		ResolveDocument();
	}

	private async Task LoadFilterChoicesAsync(CancellationToken cancellationToken)
	{
		// The source lookups run on the thread pool. ConfigureAwait(true) returns to the captured
		// context before the observable collections are changed.
		var sourcesLoaded = await Task.Run(
			() =>
			{
				// Unit names are refreshed first, so rows and sentences built after this load name
				// units from the fresh table.
				sources.RefreshUnitNames();
				// Archived suppliers are included so their past returns can still be filtered. The
				// editor's own list leaves them out.
				return (Suppliers: sources.Suppliers(includeArchived: true), Reasons: sources.Reasons(), UserName: sources.UserName());
			},
			cancellationToken).ConfigureAwait(true);
		var (suppliers, reasons, userName) = sourcesLoaded;
		this.userName = userName;
		// Clearing and refilling bound collections can push values back through the filter
		// setters. The flag keeps those pushes from starting list reloads.
		reconciling = true;
		try
		{
			SupplierFilters.Clear();
			SupplierFilters.Add(new PurchaseReturnChoice(null, Localiser.Text(PurchaseReturnsStringKeys.FilterAllSuppliers)));
			foreach (var supplier in suppliers)
			{
				SupplierFilters.Add(new PurchaseReturnChoice(supplier.Uid, supplier.Name));
			}

			ReasonFilters.Clear();
			ReasonFilters.Add(new PurchaseReturnReasonChoice(string.Empty, Localiser.Text(PurchaseReturnsStringKeys.FilterAllReasons)));
			foreach (var reason in reasons)
			{
				ReasonFilters.Add(new PurchaseReturnReasonChoice(reason, reason));
			}

			// Selections are carried over by key, because every entry is a new instance. A
			// supplier or reason no longer present falls back to the "All" entry at index 0.
			selectedSupplierFilter = SupplierFilters.FirstOrDefault(choice => choice.Key == selectedSupplierFilter?.Key) ?? SupplierFilters[0];
			selectedReasonFilter = ReasonFilters.FirstOrDefault(choice => choice.Reason == selectedReasonFilter?.Reason) ?? ReasonFilters[0];
		}
		finally
		{
			reconciling = false;
		}
	}

	/// <summary>Fresh "All" entries for a labels-only refresh; a cleared selection picks the "All" entry.</summary>
	private void ReconcileFilters()
	{
		// Only index 0 is replaced, so the "All" label follows the current language while the
		// other entries stay as they are.
		if (SupplierFilters.Count > 0 && SupplierFilters[0].Key is null)
		{
			// The "All" entry stays picked if the old one was picked, or if the selection has no
			// key.
			var selected = ReferenceEquals(selectedSupplierFilter, SupplierFilters[0]) || selectedSupplierFilter?.Key is null;
			SupplierFilters[0] = new PurchaseReturnChoice(null, Localiser.Text(PurchaseReturnsStringKeys.FilterAllSuppliers));
			if (selected)
			{
				selectedSupplierFilter = SupplierFilters[0];
			}
		}

		if (ReasonFilters.Count > 0 && ReasonFilters[0].Reason.Length == 0)
		{
			// For reasons, an empty selection or a missing one counts as "All".
			var selected = selectedReasonFilter is null || selectedReasonFilter.Reason.Length == 0;
			ReasonFilters[0] = new PurchaseReturnReasonChoice(string.Empty, Localiser.Text(PurchaseReturnsStringKeys.FilterAllReasons));
			if (selected)
			{
				selectedReasonFilter = ReasonFilters[0];
			}
		}
	}

	private void ReconcileRows()
	{
		// With no page, from a refusal or before the first read, the table is emptied.
		if (last is null)
		{
			Rows.Clear();
			return;
		}

		// Each row is rebuilt with the current formatter and localiser, so language changes reach
		// the cells.
		KeptPageRefresh.Replace(Rows, [.. last.Items.Select(row => new PurchaseReturnListRowViewModel(row, Formatter, Localiser))]);
	}

	private void ResolveTiles()
	{
		if (last is null)
		{
			Tiles = [];
			return;
		}

		// The month tile comes from the page's own tile figures and ignores the filters. The
		// listed tile sums what the current query matches, and its line uses filtered or all
		// wording depending on IsFiltered.
		Tiles =
		[
			new SummaryTileItem(
				"month",
				Localiser.Text(PurchaseReturnsStringKeys.TileMonth),
				Formatter.AmountPlain(last.Tiles.SentBackThisMonth),
				Counted(PurchaseReturnsStringKeys.TileMonthLine, last.Tiles.ReturnsThisMonth),
				StatTone.Neutral,
				Affix.Text,
				Affix.Before),
			new SummaryTileItem(
				"listed",
				Localiser.Text(PurchaseReturnsStringKeys.TileListed),
				Formatter.AmountPlain(last.ListedTotal),
				Counted(IsFiltered ? PurchaseReturnsStringKeys.TileListedFiltered : PurchaseReturnsStringKeys.TileListedAll, last.TotalCount),
				StatTone.Neutral,
				Affix.Text,
				Affix.Before),
		];
	}

	/// <summary>
	/// The coordinator and licence verdicts have their own wording. Any other verdict reads as not
	/// permitted.
	/// </summary>
	private string RefusalFor(GuardVerdict verdict) => verdict switch
	{
		GuardVerdict.NotCoordinator => CoordinatorSentence.For(writeOwnership?.Read() ?? CoordinatorStanding.Solo, Localiser),
		GuardVerdict.LicenceLocked => Localiser.Text(AccessStringKeys.LockedBackOffice),
		_ => Localiser.Text(PurchaseReturnsStringKeys.NotPermitted),
	};

	/// <summary>
	/// The count is formatted before it is put into the plural text, so the digits follow the
	/// user's format.
	/// </summary>
	private string Counted(ResourceKey key, int count) => Localiser.Plural(key, count, new Dictionary<string, string>(StringComparer.Ordinal)
	{
		["count"] = Formatter.Count(count),
	});

	/// <summary>
	/// Builds a one-entry placeholder map with ordinal keys.
	/// </summary>
	private static Dictionary<string, string> Named(string name, string value) => new(StringComparer.Ordinal)
	{
		[name] = value,
	};

	// ------------------------------------------------------------------ Document

	/// <summary>The paging window's order is the scope's own order (grid doctrine).</summary>
	public ObservableCollection<PurchaseReturnDocumentLineViewModel> DocumentLines => DocumentPaging.Page;

	/// <summary>
	/// False when the lines use different units, because StockWentText is then left empty.
	/// </summary>
	public bool HasStockWent => StockWentText.Length > 0;

	public bool HasBalance => BalanceText.Length > 0;

	public string EditInBulkLabel => BulkEdit.Label;

	/// <summary>Whether the bulk-edit link is offered: only where a route to the grid is attached.</summary>
	public bool CanEditInBulk => BulkEdit.IsAttached;

	/// <summary>
	/// False without an open document. Otherwise the bulk-edit link decides.
	/// </summary>
	public bool EditInBulk() => document is { } detail && BulkEdit.Open(detail.ReturnUid);

	/// <summary>The link to this return's bulk edit, shown at the document.</summary>
	public DocumentBulkEditLink BulkEdit { get; } = new();

	/// <summary>Opens one returned document: guarded path, refusals lead. The document is read-only - there is no void.</summary>
	public async Task OpenDocumentAsync(Guid returnUid, CancellationToken cancellationToken = default)
	{
		// The override rule.
		var actor = actors.BeginActionAs();
		// A refused read warns and leaves the surface as it was, so the list or editor stays on
		// screen.
		var outcome = await reads.Detail.InvokeAsync(actor, new PurchaseReturnReference(returnUid), cancellationToken).ConfigureAwait(true);
		if (outcome.Verdict != GuardVerdict.Executed)
		{
			notifier.Warning(RefusalFor(outcome.Verdict));
			Refresh();
			return;
		}

		var opened = outcome.Result;
		// An executed read with no result means the return no longer exists, so the page warns and
		// goes back to a fresh list.
		if (opened is null)
		{
			notifier.Warning(Localiser.Text(PurchaseReturnsStringKeys.ReturnGone));
			surface = PurchaseReturnsSurface.List;
			await LoadListAsync(cancellationToken).ConfigureAwait(true);
			return;
		}

		document = opened;
		// The balance is read once, when the document opens. It is not kept in step with later
		// changes.
		this.supplierNet = CanSeeBalance ? sources.SupplierNet(opened.SupplierUid) : null;

		surface = PurchaseReturnsSurface.Document;
		Refresh();
	}

	/// <summary>Print: the pure artwork then the shared filing service; a refusal and a failure read differently.</summary>
	public async Task PrintAsync(CancellationToken cancellationToken = default)
	{
		// Nothing to print without an open document.
		var detail = document;
		if (detail is null)
		{
			return;
		}

		// Copies each line into the PDF model, keeping the read model out of the renderer.
		var lines = new List<PurchaseDocumentLine>(detail.Lines.Count);
		foreach (var line in detail.Lines)
		{
			lines.Add(new PurchaseDocumentLine(line.ProductName, line.Quantity, line.UnitCost, line.LineTotal));
		}

		// The supplier party is built with an empty third field.
		var result = pdf.RenderReturnNote(new ReturnNotePdfInput
		{
			Business = business(),
			Number = detail.DocumentNumber,
			Date = detail.BusinessDay,
			Supplier = new PurchaseDocumentParty(detail.SupplierName, detail.SupplierPhone, string.Empty),
			Against = detail.BillNumber,
			Lines = lines,
			Total = detail.Total,
			LowersWhatYouOwe = detail.Total,
			MoneyBack = Money.Zero(currency),
			Reason = detail.Reason,
			Note = detail.Note,
			PreparedBy = detail.ByName,
			PreparedAt = detail.PostedAtUtc,
			PrintedAt = now(),
		});

		// Text the font cannot draw stops printing before anything is saved.
		if (!result.IsRendered)
		{
			notifier.Danger(UnsupportedSentence(result));
			return;
		}

		// The file is opened only after a successful save. A failed save reports the same print
		// failure text.
		var saved = await files.SaveAsync(result, cancellationToken).ConfigureAwait(true);
		if (saved.Saved)
		{
			await files.OpenAsync(saved.Path, cancellationToken).ConfigureAwait(true);
			notifier.Info(Localiser.Text(PurchaseReturnsStringKeys.PrintSaved, new Dictionary<string, string>(StringComparer.Ordinal)
			{
				["file"] = saved.FileName,
				["folder"] = saved.Folder,
			}));
		}
		else
		{
			notifier.Danger(Localiser.Text(PurchaseReturnsStringKeys.PrintFailed));
		}
	}

	/// <summary>The unsupported-characters refusal for text the bundled font cannot write.</summary>
	private string UnsupportedSentence(PurchasePdfResult result)
	{
		// Without any unsupported entries, the generic failure text is used.
		if (result.Unsupported.Count == 0)
		{
			return Localiser.Text(PurchaseReturnsStringKeys.PrintFailed);
		}

		// Only the first unsupported entry is named in the message.
		var first = result.Unsupported[0];
		return Localiser.Text(PurchaseReturnsStringKeys.PrintUnsupported, new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["characters"] = first.Characters,
			["text"] = first.Text,
		});
	}

	private void ResolveDocument()
	{
		// Column labels shared with the editor are set here as well, so whichever surface resolves
		// last still holds the right texts.
		BackLabel = Localiser.Text(PurchaseReturnsStringKeys.Back);
		DetailsHeading = Localiser.Text(PurchaseReturnsStringKeys.DetailsHeading);
		DocumentLinesHeading = Localiser.Text(PurchaseReturnsStringKeys.WhatWentBackHeading);
		ColumnSentBack = Localiser.Text(PurchaseReturnsStringKeys.ColumnSentBack);
		ColumnCostEach = Localiser.Text(PurchaseReturnsStringKeys.LineCostEach);
		ColumnLineWorth = Localiser.Text(PurchaseReturnsStringKeys.LineWorth);
		ColumnProduct = Localiser.Text(PurchaseReturnsStringKeys.LineProduct);
		PrintLabel = Localiser.Text(PurchaseReturnsStringKeys.Print);
		StockWentLabel = Localiser.Text(PurchaseReturnsStringKeys.DocumentStockWent);
		DocumentWorthLabel = Localiser.Text(PurchaseReturnsStringKeys.SummaryWorth);

		// Every document text is cleared first, so a dropped document leaves nothing stale on the
		// page.
		List<PurchaseReturnDocumentLineViewModel> lines = [];
		DocumentFacts.Clear();
		DocumentNumber = string.Empty;
		DocumentStatus = string.Empty;
		DocumentAside = string.Empty;
		DocumentLinesCount = string.Empty;
		StockWentText = string.Empty;
		DocumentWorthText = string.Empty;
		BalanceLabel = string.Empty;
		BalanceText = string.Empty;
		DocumentFooterText = string.Empty;
		DocumentFooterNote = string.Empty;
		OpenSupplierLabel = string.Empty;
		OpenBillLabel = string.Empty;

		if (document is not { } value)
		{
			// With no document, the paged lines are emptied too.
			DocumentPaging.Replace([]);
			return;
		}

		DocumentNumber = value.DocumentNumber;
		DocumentStatus = Localiser.Text(PurchaseReturnsStringKeys.StatusPosted);
		var when = Formatter.DateAndTime(value.PostedAtUtc);
		DocumentAside = Localiser.Text(PurchaseReturnsStringKeys.DocumentAside, new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["name"] = value.ByName,
			["when"] = when,
		});

		DocumentFacts.Add(new IdentityCell(Localiser.Text(PurchaseReturnsStringKeys.FactSupplier), value.SupplierName));
		DocumentFacts.Add(new IdentityCell(Localiser.Text(PurchaseReturnsStringKeys.FactWhy), value.Reason));
		// A note that is only blanks is left out of the facts.
		if (value.Note.Trim().Length > 0)
		{
			DocumentFacts.Add(new IdentityCell(Localiser.Text(PurchaseReturnsStringKeys.FactNote), value.Note));
		}

		DocumentFacts.Add(new IdentityCell(Localiser.Text(PurchaseReturnsStringKeys.FactGot), Localiser.Text(PurchaseReturnsStringKeys.GotLowered)));
		// The bill number and date are marked left-to-right, so they keep their order in
		// right-to-left languages.
		DocumentFacts.Add(new IdentityCell(
			Localiser.Text(PurchaseReturnsStringKeys.FactTakenOff),
			Localiser.Text(PurchaseReturnsStringKeys.FactTakenOffValue, new Dictionary<string, string>(StringComparer.Ordinal)
			{
				["bill"] = value.BillNumber,
				["date"] = Formatter.BusinessDate(value.BillDay),
			}),
			IsLeftToRight: true));

		foreach (var line in value.Lines)
		{
			// Each line gets a unit-name source over the current unit names, for pack wording.
			lines.Add(new PurchaseReturnDocumentLineViewModel(line, Formatter, Localiser, new PackUnitNameSource(sources.UnitNames)));
		}

		DocumentPaging.Replace(lines);

		// Totals outside the paged collection: pieces are summed only when every line shares one unit.
		var totalPieces = SameUnitTotal(value.Lines);
		// When units differ, only the line count is shown. For example, 3 lines sharing one base
		// unit with a total of 10 read as lines plus pieces, while mixed units read as "3 lines"
		// alone.
		DocumentLinesCount = totalPieces is { } total
			? Localiser.Text(PurchaseReturnsStringKeys.DocumentLinesCount, new Dictionary<string, string>(StringComparer.Ordinal)
				{
					["lines"] = Counted(PurchaseReturnsStringKeys.DocumentLineWord, value.Lines.Count),
					["pieces"] = QuantityInSentence.Say(Localiser, Formatter, total, new PackUnitNameSource(sources.UnitNames)),
				})
			: Counted(PurchaseReturnsStringKeys.DocumentLineWord, value.Lines.Count);
		StockWentText = totalPieces is { } wentTotal
			? Localiser.Text(PurchaseReturnsStringKeys.DocumentStockWentValue, Named("quantity", Formatter.Quantity(wentTotal)))
			: string.Empty;
		DocumentWorthText = Formatter.Amount(value.Total);

		// The supplier's balance at this moment - shown only when the caller may see the supplier's balance.
		if (supplierNet is { } balance && CanSeeBalance)
		{
			// A positive balance reads as the supplier owing the shop. Zero or negative reads as
			// the shop owing, shown negated, so -120 appears as 120 under "you owe".
			if (balance.ScaledUnits > 0)
			{
				BalanceLabel = Localiser.Text(PurchaseReturnsStringKeys.BalanceOwesYou, Named("supplier", value.SupplierName));
				BalanceText = Formatter.Amount(balance);
			}
			else
			{
				BalanceLabel = Localiser.Text(PurchaseReturnsStringKeys.BalanceYouOwe, Named("supplier", value.SupplierName));
				BalanceText = Formatter.Amount(-balance);
			}
		}

		// The footer uses the same time text as the aside, so the two always agree.
		DocumentFooterText = PostedFooter.Compose(Localiser, PostedFooterKind.Posted, value.ByName, when, null);
		DocumentFooterNote = Localiser.Text(PurchaseReturnsStringKeys.DocumentNote);
		OpenSupplierLabel = Localiser.Text(PurchaseReturnsStringKeys.OpenSupplier, Named("supplier", value.SupplierName));
		OpenBillLabel = Localiser.Text(PurchaseReturnsStringKeys.OpenBill, Named("bill", value.BillNumber));
	}

	/// <summary>The lines' total in their base unit when every line shares one, else null.</summary>
	private static Quantity? SameUnitTotal(IReadOnlyList<PurchaseReturnLineView> lines)
	{
		// No lines gives no total.
		if (lines.Count is 0)
		{
			return null;
		}

		// All lines are compared in their base unit. Lines of 4 and 6 in the same base unit total
		// 10, and one line in another unit makes the whole answer null.
		var unit = lines[0].Quantity.ToBase().Unit;
		var units = 0L;
		foreach (var line in lines)
		{
			var piece = line.Quantity.ToBase();
			if (!Equals(piece.Unit, unit))
			{
				return null;
			}

			// Sums scaled units in a long, so the total keeps the unit's scale.
			units += piece.ScaledUnits;
		}

		return Quantity.FromScaledUnits(units, unit);
	}

	// ------------------------------------------------------------------ Editor

	public PurchaseReturnChoice? SelectedSupplier
	{
		get => selectedSupplier;
		set
		{
			// The setter does not store the value. ChooseSupplierAsync sets the field, so the
			// picker shows what the load settled on.
			if (editorReconciling || value is null || Equals(value, selectedSupplier))
			{
				return;
			}

			// The placeholder's null key clears the supplier and its bills without reading
			// anything.
			_ = ChooseSupplierAsync(value.Key);
		}
	}

	public PurchaseReturnChoice? SelectedBill
	{
		get => selectedBill;
		set
		{
			// Like the supplier picker, the field is set by the load path, not by this setter.
			if (editorReconciling || value is null || Equals(value, selectedBill))
			{
				return;
			}

			_ = ChooseBillAsync(value.Key);
		}
	}

	public PurchaseReturnReasonChoice? SelectedReason
	{
		get => selectedReason;
		set
		{
			if (editorReconciling || value is null || Equals(value, selectedReason))
			{
				return;
			}

			// Picking a reason clears both the reason prompt and any earlier refusal.
			selectedReason = value;
			editorRefusal = string.Empty;
			reasonMessage = string.Empty;
			Refresh();
		}
	}

	/// <summary>Optional free text saved with the return.</summary>
	public string Note
	{
		get => note;
		set
		{
			// Only stores the text. HasWork and the save read it the next time they run.
			var text = value ?? string.Empty;
			if (!string.Equals(text, note, StringComparison.Ordinal))
			{
				note = text;
			}
		}
	}

	public string ScanText
	{
		get => scanText;
		// Read and cleared by Scan.
		set => scanText = value ?? string.Empty;
	}

	public string ReasonMessage => reasonMessage;

	public string EditorRefusal => editorRefusal;

	public bool HasEditorRefusal => editorRefusal.Length > 0;

	public bool IsBusy => isBusy;

	// Unsaved shows exactly while this page holds typed work.
	public string BarLead => HasWork ? Localiser.Text(PurchasesStringKeys.EditorUnsaved) : string.Empty;

	/// <summary>Whether anything has been typed: a note or a quantity on any line.</summary>
	public bool HasWork =>
		note.Trim().Length > 0 ||
		Lines.Any(line => line.Quantity.Text.Trim().Length > 0);

	/// <summary>
	/// The default bill has an empty uid, so a cleared bill reads as no bill.
	/// </summary>
	public bool HasBill => currentBill.BillUid != Guid.Empty;

	/// <summary>A picked supplier with nothing sendable on their latest bills (the "No recent bills with stock" state).</summary>
	public bool HasNoBills => selectedSupplier?.Key is not null && billOptions.Count == 0;

	/// <summary>A picked bill with nothing more sendable on it (the "Nothing left to send back" state).</summary>
	public bool BillHasNothingLeft => HasBill && !currentBill.HasAnythingReturnable;

	public bool HasSentence => Sentence.Length > 0;

	public bool HasReceivableLine => ReceivableLine.Length > 0;

	public bool HasPieces => PiecesText.Length > 0;

	/// <summary>Some typed line is over what can still go back: the summary warns.</summary>
	public bool ExceedsCap { get; private set; }

	/// <summary>
	/// Mirrors the checks SaveAsync makes, so the button is disabled exactly when a save would stop
	/// early.
	/// </summary>
	public bool CanSave =>
		!isBusy
		&& CanReturn
		&& HasBill
		&& selectedReason is { Reason.Length: > 0 }
		&& preview?.Priced.Applied == true;

	/// <summary>Shows the editor: a fresh form, or one carried in for a bill (<paramref name="billUid"/>).</summary>
	public async Task BeginNewAsync(Guid? billUid = null, CancellationToken cancellationToken = default)
	{
		// Does nothing without the return permission.
		if (!CanReturn)
		{
			return;
		}

		// The old picks, lines and client key are dropped before the editor shows, so nothing
		// carries over from an earlier return.
		ResetEditor();
		surface = PurchaseReturnsSurface.Editor;
		LoadEditorChoices();

		if (billUid is { } prefill)
		{
			// A carried-in bill picks its supplier and then the bill itself.
			await ChooseBillByUidAsync(prefill, cancellationToken).ConfigureAwait(true);
		}

		Refresh();
	}

	public async Task ChooseSupplierAsync(Guid? supplierUid, CancellationToken cancellationToken = default)
	{
		// An unknown uid falls back to the first choice, which is the placeholder. The bill list
		// is reset to only its none entry before the new supplier's bills are read.
		editorReconciling = true;
		try
		{
			selectedSupplier = SupplierChoices.FirstOrDefault(choice => choice.Key == supplierUid)
				?? SupplierChoices.FirstOrDefault();
			ClearBill();
			billOptions.Clear();
			BillChoices.Clear();
			// Created with an empty label. ReconcileEditorChoices gives it the placeholder text on
			// the next resolve.
			BillChoices.Add(new PurchaseReturnChoice(null, string.Empty));
			selectedBill = BillChoices[0];
		}
		finally
		{
			editorReconciling = false;
		}

		// A null uid, the placeholder, only clears the bill.
		if (supplierUid is { } supplier)
		{
			// The override rule.
			var actor = actors.BeginActionAs();
			var loaded = await reads.Bills.InvokeAsync(actor, new ReturnableBillsQuery(supplier, BillLimit), cancellationToken).ConfigureAwait(true);
			if (loaded.Verdict == GuardVerdict.Executed && loaded.Result is { } bills)
			{
				billOptions.AddRange(bills);
			}
			else
			{
				// A refused bill read leaves the options empty and shows the refusal next to the
				// no-bills state.
				editorRefusal = RefusalFor(loaded.Verdict);
			}

			// Refilled even after a refusal, so the picker keeps its none entry.
			FillBillChoices();
		}

		Refresh();
	}

	public async Task ChooseBillAsync(Guid? billUid, CancellationToken cancellationToken = default)
	{
		// The old refusal and bill are dropped first, so a failed load leaves no lines from the
		// earlier bill.
		editorRefusal = string.Empty;

		ClearBill();

		if (billUid is not { } bill)
		{
			SelectBillChoice(null);
			Refresh();
			return;
		}

		await LoadBillAsync(bill, cancellationToken).ConfigureAwait(true);
		// Runs after the load. A uid not among the choices selects the none option.
		SelectBillChoice(bill);
		Refresh();
	}

	/// <summary>Loads a bill by uid alone and picks its supplier first (a return carried in for a bill).</summary>
	private async Task ChooseBillByUidAsync(Guid billUid, CancellationToken cancellationToken)
	{
		// The bill is read here only to learn its supplier. ChooseBillAsync reads it again to
		// build the lines.
		var actor = actors.BeginActionAs();
		var loaded = await reads.Bill.InvokeAsync(actor, new ReturnableBillReference(billUid), cancellationToken).ConfigureAwait(true);
		if (loaded.Verdict != GuardVerdict.Executed)
		{
			editorRefusal = RefusalFor(loaded.Verdict);
			return;
		}

		// An empty uid in an executed result means the bill no longer exists.
		if (loaded.Result.BillUid == Guid.Empty)
		{
			editorRefusal = Localiser.Text(PurchaseReturnsStringKeys.BillGone);
			return;
		}

		var supplier = loaded.Result.SupplierUid;
		// The editor's list leaves out archived suppliers. A bill carried in from one of them has
		// that supplier added, found in the list that includes archived ones.
		if (SupplierChoices.All(choice => choice.Key != supplier))
		{
			var found = sources.Suppliers(includeArchived: true).FirstOrDefault(candidate => candidate.Uid == supplier);
			// When FirstOrDefault finds nothing, the result is a default whose uid will not match,
			// so no entry is added.
			if (found.Uid == supplier)
			{
				SupplierChoices.Add(new PurchaseReturnChoice(found.Uid, found.Name));
			}
		}

		// The supplier comes first because ChooseSupplierAsync clears the bill and refills the
		// bill choices. Picking the bill afterwards then selects it among them.
		await ChooseSupplierAsync(supplier, cancellationToken).ConfigureAwait(true);
		await ChooseBillAsync(billUid, cancellationToken).ConfigureAwait(true);
	}

	/// <summary>Raised when a scan finds nothing on the bill, so the page puts the caret back.</summary>
	public event EventHandler? ScanUnresolved;

	/// <summary>
	/// The scanner on the returns table: the code resolves to the bill's line for its product, else to the one
	/// line whose name contains it. A found line gets one more pack; a miss warns and raises
	/// <see cref="ScanUnresolved"/>.
	/// </summary>
	public bool Scan()
	{
		var code = scanText.Trim();
		// An empty code or no loaded bill does nothing and keeps the typed text.
		if (code.Length == 0 || !HasBill)
		{
			return false;
		}

		ReturnLineRowViewModel? match = null;

		// A product code wins. Otherwise the name search counts only when exactly one line
		// matches, so two matching names are treated as a miss.
		var product = sources.ProductOfCode(code);
		if (product is { } uid)
		{
			match = Lines.FirstOrDefault(line => line.Source.ProductUid == uid);
		}

		if (match is null)
		{
			var matches = Lines.Where(line => line.ProductName.Contains(code, StringComparison.CurrentCultureIgnoreCase)).ToArray();
			match = matches.Length == 1 ? matches[0] : null;
		}

		// The scan box is cleared on a hit and on a miss alike, ready for the next code.
		scanText = string.Empty;
		if (match is null)
		{
			notifier.Warning(Localiser.Text(
				PurchaseReturnsStringKeys.ScanNotOnBill,
				new Dictionary<string, string>(StringComparer.Ordinal) { ["code"] = code }));
			Refresh();
			ScanUnresolved?.Invoke(this, EventArgs.Empty);
			return false;
		}

		// The step is one of the selected pack, or else one of the line's returnable unit. For
		// example, a line reading 2 packs becomes 3 packs.
		var pack = match.SelectedPackChoice?.EntryUnit
			?? match.Source.Returnable.Unit;
		var step = Quantity.FromDecimal(1m, pack).ScaledUnits;
		// A line that cannot be read starts from zero.
		var current = match.TryRead(out var read) ? read.ScaledUnits : 0L;
		match.Quantity.Text = Formatter.Editable(Quantity.FromScaledUnits(current + step, pack));
		Refresh();
		return true;
	}

	/// <summary>Back: leaves the editor; typed work asks first.</summary>
	public Task LeaveEditorAsync(CancellationToken cancellationToken = default)
	{
		// With typed work, leaving waits on the shared question. Its proceed action starts a list
		// reload.
		if (HasWork)
		{
			LeaveQuestion.Ask(() => _ = LoadListAsync(cancellationToken));
			return Task.CompletedTask;
		}

		return BackToListAsync(cancellationToken);
	}

	/// <summary>Save: checks what it can here - the re-check (<see cref="RecordPurchaseReturnOperation"/>) is what actually holds the line.</summary>
	public async Task<bool> SaveAsync(CancellationToken cancellationToken = default)
	{
		// The busy guard stops a second save while one is running.
		if (isBusy || !HasBill)
		{
			return false;
		}

		editorRefusal = string.Empty;
		reasonMessage = string.Empty;

		// A missing reason gets its own message next to the picker, separate from the editor
		// refusal.
		if (selectedReason is not { Reason.Length: > 0 } reason)
		{
			reasonMessage = Localiser.Text(PurchaseReturnsStringKeys.NeedReason);
			Refresh();
			return false;
		}

		// No priced preview means either some line is over what can still go back, or nothing has
		// been typed. ExceedsCap picks which message shows.
		if (preview is not { Priced.Applied: true } ready)
		{
			editorRefusal = Localiser.Text(ExceedsCap ? PurchaseReturnsStringKeys.NeedWithinCap : PurchaseReturnsStringKeys.NeedLines);
			Refresh();
			return false;
		}

		// Set and refreshed before the first await, so CanSave turns false while the save runs.
		isBusy = true;
		Refresh();

		// The page's key survives every later attempt of the same intent, so a save that died past commit
		// cannot file twice.
		clientKey ??= newClientKey?.Invoke();

		try
		{
		// The override rule.
		var actor = actors.BeginActionAs();
		var operation = await record.InvokeAsync(
			actor,
			new RecordPurchaseReturn(currentBill.BillUid, [.. ready.Priced.Lines], reason.Reason, note.Trim(), ClientKey: clientKey),
			cancellationToken).ConfigureAwait(true);

		// The finally block clears the busy flag on every early return.
		if (operation.Verdict != GuardVerdict.Executed)
		{
			editorRefusal = RefusalFor(operation.Verdict);
			return false;
		}

		var outcome = operation.Result!;
		if (!outcome.Applied)
		{
			// The quantity placeholder is filled only for the two over-the-limit verdicts. Every
			// other refusal gets an empty value.
			editorRefusal = Localiser.Text(RefusalKey(outcome.Verdict), Named("quantity", outcome.Verdict is PurchaseReturnVerdict.ExceedsReturnable or PurchaseReturnVerdict.ExceedsLot ? Formatter.Quantity(outcome.Returnable) : string.Empty));

			// A changed bill reloads what can still go back, so a retry is against truth.
			if (outcome.Verdict is PurchaseReturnVerdict.ExceedsReturnable or PurchaseReturnVerdict.ExceedsLot or PurchaseReturnVerdict.BillChanged or PurchaseReturnVerdict.DeviceNotReturnable)
			{
				await LoadBillAsync(currentBill.BillUid, cancellationToken).ConfigureAwait(true);
			}

			return false;
		}

		notifier.Info(Localiser.Text(PurchaseReturnsStringKeys.Saved, Named("number", outcome.DocumentNumber)));

		// The saved document opens; the editor resets.
		isBusy = false;
		// The reset also clears the client key, so the next return gets a new key.
		ResetEditor();
		await OpenDocumentAsync(outcome.ReturnUid, cancellationToken).ConfigureAwait(true);
		return true;
		}
		finally
		{
			isBusy = false;
			Refresh();
		}
	}

	/// <summary>The guarded operation's refusal as a sentence.</summary>
	private static ResourceKey RefusalKey(PurchaseReturnVerdict verdict) => verdict switch
	{
		PurchaseReturnVerdict.ExceedsReturnable => PurchaseReturnsStringKeys.RefusedExceeds,
		PurchaseReturnVerdict.ExceedsLot => PurchaseReturnsStringKeys.RefusedLotHolds,
		PurchaseReturnVerdict.LotRequired => PurchaseReturnsStringKeys.RefusedLotRequired,
		PurchaseReturnVerdict.BillChanged => PurchaseReturnsStringKeys.RefusedChanged,
		PurchaseReturnVerdict.DevicesRequired => PurchaseReturnsStringKeys.RefusedDevicesRequired,
		PurchaseReturnVerdict.DeviceNotReturnable => PurchaseReturnsStringKeys.RefusedDeviceGone,
		PurchaseReturnVerdict.DeviceVariantMoved => PurchaseReturnsStringKeys.RefusedDeviceVariantMoved,
		PurchaseReturnVerdict.DevicesNotPermitted => PurchaseReturnsStringKeys.RefusedDevicePermission,
		PurchaseReturnVerdict.NoLines => PurchaseReturnsStringKeys.NeedLines,
		PurchaseReturnVerdict.ReasonRequired => PurchaseReturnsStringKeys.NeedReason,
		PurchaseReturnVerdict.NoNumberingSeries => PurchaseReturnsStringKeys.RefusedNoSeries,
		PurchaseReturnVerdict.UnknownBill => PurchaseReturnsStringKeys.BillGone,
		_ => PurchaseReturnsStringKeys.RefusedOther,
	};

	private void ResetEditor()
	{
		// The surface is not changed here. Callers set it before or after the reset.
		editorReconciling = true;
		try
		{
			selectedSupplier = null;
			selectedBill = null;
			selectedReason = null;
			SupplierChoices.Clear();
			BillChoices.Clear();
			billOptions.Clear();
		}
		finally
		{
			editorReconciling = false;
		}

		ClearBill();

		note = string.Empty;
		scanText = string.Empty;
		editorRefusal = string.Empty;
		reasonMessage = string.Empty;
		isBusy = false;
		clientKey = null;
	}

	/// <summary>Drops the current bill and its loaded lines (a different supplier or bill was picked).</summary>
	private void ClearBill()
	{
		// The default bill has an empty uid, so HasBill becomes false. The preview and the balance
		// go with it.
		currentBill = default;
		supplierNet = null;
		preview = null;
		Lines.Clear();
	}

	private void LoadEditorChoices()
	{
		// The supplier list leaves out archived suppliers, with the placeholder first and picked.
		editorReconciling = true;
		try
		{
			SupplierChoices.Clear();
			SupplierChoices.Add(new PurchaseReturnChoice(null, string.Empty));
			foreach (var supplier in sources.Suppliers(includeArchived: false))
			{
				SupplierChoices.Add(new PurchaseReturnChoice(supplier.Uid, supplier.Name));
			}

			selectedSupplier = SupplierChoices[0];

			BillChoices.Clear();
			BillChoices.Add(new PurchaseReturnChoice(null, string.Empty));
			selectedBill = BillChoices[0];

			ReasonChoices.Clear();
			foreach (var reason in sources.Reasons())
			{
				ReasonChoices.Add(new PurchaseReturnReasonChoice(reason, reason));
			}

			// The first reason is preselected, or none when there are no reasons.
			selectedReason = ReasonChoices.FirstOrDefault();
		}
		finally
		{
			editorReconciling = false;
		}
	}

	/// <summary>Sets the bill picker's options from the loaded bill choices, with the none option picked.</summary>
	private void FillBillChoices()
	{
		// The none entry is always first and picked, so a refilled list never preselects a bill.
		editorReconciling = true;
		try
		{
			BillChoices.Clear();
			BillChoices.Add(new PurchaseReturnChoice(null, string.Empty));
			foreach (var bill in billOptions)
			{
				BillChoices.Add(new PurchaseReturnChoice(bill.BillUid, BillLabelOf(bill)));
			}

			selectedBill = BillChoices[0];
		}
		finally
		{
			editorReconciling = false;
		}
	}

	/// <summary>Selects the bill picker's choice for a uid (`null`: the none option).</summary>
	private void SelectBillChoice(Guid? billUid)
	{
		editorReconciling = true;
		try
		{
			// A null uid, or one that is not listed, falls back to the none entry.
			selectedBill = BillChoices.FirstOrDefault(choice => choice.Key == billUid) ?? BillChoices[0];
		}
		finally
		{
			editorReconciling = false;
		}
	}

	/// <summary>A bill choice's label: number, date and total.</summary>
	private string BillLabelOf(ReturnableBillChoice bill) => Localiser.Text(
		PurchaseReturnsStringKeys.BillOption,
		new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["number"] = bill.DocumentNumber,
			["date"] = Formatter.BusinessDate(bill.BusinessDay),
			["total"] = Formatter.Amount(bill.Total),
		});

	/// <summary>Loads one bill's lines (guarded path) and builds their rows; refusals and an unknown bill read as an editor refusal.</summary>
	private async Task LoadBillAsync(Guid billUid, CancellationToken cancellationToken)
	{
		// The override rule.
		var actor = actors.BeginActionAs();
		// On a refusal or a missing bill, the current bill and lines are left untouched and only
		// the refusal is set.
		var loaded = await reads.Bill.InvokeAsync(actor, new ReturnableBillReference(billUid), cancellationToken).ConfigureAwait(true);
		if (loaded.Verdict != GuardVerdict.Executed)
		{
			editorRefusal = RefusalFor(loaded.Verdict);
			return;
		}

		var bill = loaded.Result;
		if (bill.BillUid == Guid.Empty)
		{
			editorRefusal = Localiser.Text(PurchaseReturnsStringKeys.BillGone);
			return;
		}

		// The old lines are cleared before the new ones are added. The balance is read again for
		// this bill's supplier.
		ClearBill();
		currentBill = bill;
		this.supplierNet = CanSeeBalance ? sources.SupplierNet(currentBill.SupplierUid) : null;

		foreach (var row in currentBill.Rows)
		{
			// Each row gets OnQuantityChanged as its callback, plus the bill's lot rows.
			Lines.Add(new ReturnLineRowViewModel(row, Formatter, Localiser, OnQuantityChanged, new PackUnitNameSource(sources.UnitNames), currentBill.LotRows));
		}
	}

	/// <summary>A line's quantity moved: the old refusal goes and the page re-resolves.</summary>
	private void OnQuantityChanged()
	{
		// An edit clears the last refusal, since it was about quantities that have now changed.
		editorRefusal = string.Empty;
		Refresh();
	}

	/// <summary>Builds what leaves, per typed line, and prices it against the bill; lines over what can still go back are flagged.</summary>
	private void ResolvePreview()
	{
		// Starts from a clean state each time, so a flag or count from the last resolve never
		// survives.
		preview = null;
		ExceedsCap = false;
		typedLineCount = 0;
		if (!HasBill)
		{
			return;
		}

		List<PurchaseReturnLine> drafts = [];
		foreach (var line in Lines)
		{
			var typed = line.TryReadBase(out var read);

			// The comparison is in base scaled units. A cap of 10 with 12 typed flags the line,
			// while exactly 10 passes.
			var exceeds = typed && read.ToBase().ScaledUnits > line.Cap.ToBase().ScaledUnits;
			line.ShowCap(exceeds);
			ExceedsCap |= exceeds;

			// Only positive quantities become drafts. A zero or unreadable line is neither priced
			// nor counted, and its worth is cleared.
			if (typed && read.ToBase().ScaledUnits > 0)
			{
				var draft = line.ToLine(read);
				drafts.Add(draft);
				typedLineCount++;
				line.ShowWorth(draft.LineTotal);
			}
			else
			{
				line.ShowWorth(null);
			}
		}

		// Built even with no drafts, so the preview decides whether the return can be priced.
		preview = PurchaseReturnPreview.Of(currentBill, drafts, currency, supplierNet);
	}

	private void ResolveEditor()
	{
		// The preview comes first, because ResolveSentence reads it.
		ResolvePreview();
		EditorTitle = Localiser.Text(PurchaseReturnsStringKeys.EditorTitle);
		EditorStatus = Localiser.Text(PurchaseReturnsStringKeys.StatusDraft);
		EditorAside = Localiser.Text(PurchaseReturnsStringKeys.EditorAside, new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["name"] = userName,
			["date"] = Formatter.BusinessDate(today()),
		});
		BackLabel = Localiser.Text(PurchaseReturnsStringKeys.Back);
		LinesHeading = Localiser.Text(PurchaseReturnsStringKeys.LinesHeading);
		WhatHappensHeading = Localiser.Text(PurchaseReturnsStringKeys.WhatHappensHeading);
		SupplierLabel = Localiser.Text(PurchaseReturnsStringKeys.FieldSupplier);
		SupplierPlaceholder = Localiser.Text(PurchaseReturnsStringKeys.FieldSupplierPlaceholder);
		BillLabel = Localiser.Text(PurchaseReturnsStringKeys.FieldBill);
		BillPlaceholder = Localiser.Text(PurchaseReturnsStringKeys.FieldBillPlaceholder);
		ReasonLabel = Localiser.Text(PurchaseReturnsStringKeys.FieldReason);
		ReasonPlaceholder = Localiser.Text(PurchaseReturnsStringKeys.FieldReasonPlaceholder);
		NoteLabel = Localiser.Text(PurchaseReturnsStringKeys.FieldNote);
		NoBillsText = Localiser.Text(PurchaseReturnsStringKeys.NoBills);
		NothingLeftText = Localiser.Text(PurchaseReturnsStringKeys.NothingLeft);
		ScanPlaceholder = Localiser.Text(PurchaseReturnsStringKeys.ScanPlaceholder);
		ScanName = Localiser.Text(PurchaseReturnsStringKeys.ScanName);
		ScanClearLabel = Localiser.Text(PurchaseReturnsStringKeys.SearchClear);
		ColumnProduct = Localiser.Text(PurchaseReturnsStringKeys.LineProduct);
		ColumnSendingBack = Localiser.Text(PurchaseReturnsStringKeys.LineSendingBack);
		ColumnCostEach = Localiser.Text(PurchaseReturnsStringKeys.LineCostEach);
		ColumnLineWorth = Localiser.Text(PurchaseReturnsStringKeys.LineWorth);
		LinesEmpty = Localiser.Text(PurchaseReturnsStringKeys.LinesEmpty);
		SummaryLinesLabel = Localiser.Text(PurchaseReturnsStringKeys.SummaryLines);
		SummaryPiecesLabel = Localiser.Text(PurchaseReturnsStringKeys.SummaryPieces);
		SummaryWorthLabel = Localiser.Text(PurchaseReturnsStringKeys.SummaryWorth);
		CapNote = Localiser.Text(PurchaseReturnsStringKeys.CapNote);
		SentenceEmpty = Localiser.Text(PurchaseReturnsStringKeys.SentenceEmpty);
		SaveLabel = Localiser.Text(PurchaseReturnsStringKeys.Save);
		SaveKey = PageKeys.Label(SalesCommand.PageSave);
		CancelLabel = Localiser.Text(PurchaseReturnsStringKeys.Cancel);
		EscapeKey = Localiser.Text(PurchaseReturnsStringKeys.KeyEscape);
		// Runs after the placeholders are resolved, because it copies their text into the none
		// entries.
		ReconcileEditorChoices();
		ResolveSentence();
	}

	/// <summary>Keeps the "pick one" entries' labels in step with the resolved language.</summary>
	private void ReconcileEditorChoices()
	{
		editorReconciling = true;
		try
		{
			if (SupplierChoices.Count > 0 && SupplierChoices[0].Key is null)
			{
				// The none entry stays selected only if the selection had no key.
				var selected = selectedSupplier?.Key is null;
				SupplierChoices[0] = new PurchaseReturnChoice(null, SupplierPlaceholder);
				selectedSupplier = selected ? SupplierChoices[0] : selectedSupplier;
			}

			if (BillChoices.Count > 0 && BillChoices[0].Key is null)
			{
				// The same rule applies to the bill's none entry.
				var selected = selectedBill?.Key is null;
				BillChoices[0] = new PurchaseReturnChoice(null, BillPlaceholder);
				selectedBill = selected ? BillChoices[0] : selectedBill;
			}
		}
		finally
		{
			editorReconciling = false;
		}
	}

	/// <summary>The summary figures and the two sentences, from the preview and the picked supplier.</summary>
	private void ResolveSentence()
	{
		// Defaults cover the unpriced states: the line count shows once a bill is loaded, and the
		// worth reads zero.
		Sentence = string.Empty;
		ReceivableLine = string.Empty;
		LinesCountText = HasBill ? Formatter.Count(typedLineCount) : string.Empty;
		PiecesText = string.Empty;
		WorthText = Formatter.Amount(Money.Zero(currency));

		// The pick-a-bill prompt (and the cannot-price states) have no result to show.
		if (preview is not { Priced.Applied: true } priced)
		{
			return;
		}

		var supplier = selectedSupplier?.Name ?? string.Empty;
		var total = Formatter.Amount(priced.Total);
		LinesCountText = Formatter.Count(priced.LineCount);
		WorthText = total;
		// Pieces show only when the priced return has a single total quantity.
		PiecesText = priced.Pieces is { } piecesQuantity ? Formatter.Quantity(piecesQuantity) : string.Empty;
		var stock = priced.Pieces is { } pieces
			? Localiser.Text(PurchaseReturnsStringKeys.SentenceStock, Named("pieces", QuantityInSentence.Say(Localiser, Formatter, pieces, new PackUnitNameSource(sources.UnitNames))))
			: Counted(PurchaseReturnsStringKeys.SentenceStockLines, priced.LineCount);

		// Each balance kind has its own sentence with the amount now and afterwards. Any other
		// kind names only the supplier and the total.
		var balance = priced.Kind switch
		{
			ReturnBalanceKind.ShopOwesLess => MoneySentence.Compose(Localiser, MoneySentenceKind.OweLess, total, Formatter.Amount(priced.Now), Formatter.Amount(priced.Then)),
			ReturnBalanceKind.SupplierWillOwe => MoneySentence.Compose(Localiser, MoneySentenceKind.TheyOwe, total, Formatter.Amount(priced.Now), Formatter.Amount(priced.Then)),
			ReturnBalanceKind.SupplierOwesMore => Localiser.Text(PurchaseReturnsStringKeys.SentenceOwedMore, new Dictionary<string, string>(StringComparer.Ordinal)
			{
				["supplier"] = supplier,
				["now"] = Formatter.Amount(priced.Now),
				["then"] = Formatter.Amount(priced.Then),
			}),
			_ => Localiser.Text(PurchaseReturnsStringKeys.SentenceNoBalance, new Dictionary<string, string>(StringComparer.Ordinal)
			{
				["supplier"] = supplier,
				["amount"] = total,
			}),
		};

		// The tone follows the same kinds. A supplier owing more is a warning, and every other
		// kind is positive.
		SentenceTone = priced.Kind switch
		{
			ReturnBalanceKind.SupplierWillOwe => MoneySentence.ToneOf(MoneySentenceKind.TheyOwe),
			ReturnBalanceKind.SupplierOwesMore => InlineNoticeTone.Warning,
			ReturnBalanceKind.ShopOwesLess => MoneySentence.ToneOf(MoneySentenceKind.OweLess),
			_ => InlineNoticeTone.Positive,
		};

		// The balance comes first and the stock second, in one line.
		Sentence = $"{balance} {stock}";

		// Only when the supplier will owe the shop does a second line show the amount they will
		// owe afterwards.
		if (priced.Kind == ReturnBalanceKind.SupplierWillOwe)
		{
			ReceivableLine = Localiser.Text(
				PurchaseReturnsStringKeys.SentenceReceivable,
				new Dictionary<string, string>(StringComparer.Ordinal) { ["supplier"] = supplier, ["amount"] = Formatter.Amount(priced.Then) });
		}
	}
}
