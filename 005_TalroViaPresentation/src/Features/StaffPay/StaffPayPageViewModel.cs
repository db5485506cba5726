namespace TalroVia.Presentation.Features.StaffPay;

using System.Diagnostics.CodeAnalysis;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

/// <summary>
/// The staff pay page: the saved staff list with what each person is owed,
/// the pay dialogues, every payslip, the register, and the commission area.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class StaffPayPageViewModel : LocalisedViewModel, IKeyboardScreen, IPayPageHost, IPageLifecycle, IDisposable
{
	/// <summary>Staff per page.</summary>
	public const int PageSize = 12;

	private const double PayWidth = 900;
	private const double EveryoneWidth = 1_000;
	private const double AdvanceWidth = 620;
	private const double LoanWidth = 640;
	private const double OpeningWidth = 960;
	private const double PersonWidth = 480;
	private const double VoidWidth = 520;
	private const double ShareWidth = 520;

	private readonly StaffPayPageServices services;
	private readonly PayWording wording;
	private readonly List<PayListRowViewModel> allRows = [];
	private readonly List<PayListRowViewModel> shownRows = [];
	private int pageIndex;
	private bool commissionOpenedOnce;
	private PayList? list;
	private string searchText = string.Empty;
	private bool hasLoaded;
	private int generation;
	private bool disposed;
	private IReadOnlyList<PayListRow> people = [];
	private PayDoubleCount? flag;
	private string refusal = string.Empty;
	private string loadFailure = string.Empty;
	private string notice = string.Empty;
	private PayslipRef? noticePayslip;
	private string failure = string.Empty;
	private Guid? startAtPayslip;

	/// <summary>The page's visible words.</summary>
	public IReadOnlyDictionary<string, string> Words { get; private set; }
		= new Dictionary<string, string>();

	/// <summary>The screen's key, for the help reference.</summary>
	public string EscapeKey { get; private set; } = string.Empty;

	/// <summary>The screen's find key.</summary>
	public string FindKey { get; private set; } = string.Empty;

	/// <summary>The owed and on-the-way tiles, once loaded.</summary>
	public IReadOnlyList<SummaryTileItem> Tiles { get; private set; } = [];

	/// <summary>The page of staff rows actually shown.</summary>
	public BatchCollection<PayListRowViewModel> Rows { get; } = [];

	/// <summary>The Pay everyone button's words, named for the day.</summary>
	public string PayEveryoneText { get; private set; } = string.Empty;

	/// <summary>A lead word of the flag, without its text.</summary>
	public string FlagLead { get; private set; } = string.Empty;

	/// <summary>What a second pay press would do again.</summary>
	public string FlagText { get; private set; } = string.Empty;
	private IReadOnlyDictionary<Guid, DateOnly> heldDays = new Dictionary<Guid, DateOnly>();

	/// <summary>Builds the page.</summary>
	/// <param name="services">The services.</param>
	public StaffPayPageViewModel(StaffPayPageServices services)
	{
		ArgumentNullException.ThrowIfNull(services);
		this.services = services;
		wording = new PayWording(services);
		Affix = MoneyAffix.From(services.Formatter);
		Pay = new PayDialogViewModel(services, wording, this);
		Everyone = new PayEveryoneViewModel(services, wording, this);
		Advance = new GiveAdvanceViewModel(services, wording, this);
		Loan = new GiveLoanViewModel(services, wording, this);
		Opening = new OpeningBalancesViewModel(services, wording, this);
		Person = new PersonMoneyViewModel(services, wording, this);
		Slip = new PayslipPageViewModel(services, wording, this);
		Share = new PayslipShareViewModel(services, wording, this);
		Register = new PayRegisterViewModel(services, wording, this);
		CommissionSurface = services.CommissionSurface;
		CommissionSurface?.Attach(this);
		// Resolve runs last, once every dialogue exists, so the first words and the Pay everyone
		// text are set for all of them.
		Resolve();
	}

	/// <summary>The pay dialogue.</summary>
	public PayDialogViewModel Pay { get; }

	/// <summary>Pay everyone dialogue.</summary>
	public PayEveryoneViewModel Everyone { get; }

	/// <summary>Give advance dialogue.</summary>
	public GiveAdvanceViewModel Advance { get; }

	/// <summary>Give loan dialogue.</summary>
	public GiveLoanViewModel Loan { get; }

	/// <summary>Setting opening balances dialogue.</summary>
	public OpeningBalancesViewModel Opening { get; }

	/// <summary>Setting one staff details dialogue.</summary>
	public PersonMoneyViewModel Person { get; }

	/// <summary>The open payslip.</summary>
	public PayslipPageViewModel Slip { get; }

	/// <summary>The payslip share sheet.</summary>
	public PayslipShareViewModel Share { get; }

	/// <summary>The register.</summary>
	public PayRegisterViewModel Register { get; }

	/// <summary>The optional commission staging area supplied by the feature host.</summary>
	public IPayPageSurface? CommissionSurface { get; }

	/// <summary>An open commission surface's host, only once shown.</summary>
	public object? CommissionContent =>
		commissionOpenedOnce ? CommissionSurface : null;

	/// <summary>Whether the commission access belongs on the page.</summary>
	public bool CanOpenCommission => CommissionSurface is not null && ShowsContent;

	/// <summary>The commission access words.</summary>
	public string CommissionLinkText => CommissionSurface?.LinkText ?? string.Empty;

	/// <summary>The money's tile shape.</summary>
	public MoneyAffix Affix { get; }

	/// <summary>The surface's key reference.</summary>
	public PageKeys PageKeys => wording.Keys;

	/// <summary>The table's screen-reader words.</summary>
	public TableChromeText TableChrome { get; private set; }

	/// <summary>Which page is shown.</summary>
	public int CurrentPage
	{
		get => pageIndex;
		set
		{
			// The page is kept within 0 to PageCount - 1, and an empty list still has page 0; e.g.
			// 25 rows make 3 pages, so setting 7 shows page 2.
			int next = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
			if (next == pageIndex)
			{
				return;
			}
			pageIndex = next;
			Slice();
			Notify(nameof(CurrentPage));
		}
	}

	/// <summary>How many pages the search leaves.</summary>
	public int PageCount => Math.Max(1, (shownRows.Count + PageSize - 1) / PageSize);

	/// <summary>How many staff the search leaves, for the pager.</summary>
	public int TotalRows => shownRows.Count;

	/// <summary>Who was read, for the dialogues' names.</summary>
	public IReadOnlyList<PayListRow> People => people;

	/// <summary>The search text.</summary>
	public string SearchText
	{
		get => searchText;
		set
		{
			searchText = value ?? string.Empty;
			Notify(nameof(SearchText));
			// The search resets to the first page before filtering, so a narrower match never
			// leaves the pager past the end.
			pageIndex = 0;
			Filter();
		}
	}

	/// <summary>A confirmation, never a failure's words.</summary>
	public string NoticeText => notice;

	/// <summary>Whether there is a notice.</summary>
	public bool HasNotice => notice.Length > 0;

	/// <summary>Whether the notice's payslip can be shared.</summary>
	public bool CanShareNotice => HasNotice && noticePayslip is not null && Share.IsAvailable;

	/// <summary>A permission's refusal or a failure of the page's own, red.</summary>
	public string FailureText => failure;

	/// <summary>Whether the page failed.</summary>
	public bool HasFailure => failure.Length > 0;

	/// <summary>The page's words when the edition or permission says no.</summary>
	public string Refusal => refusal;

	/// <summary>Whether the page is refused.</summary>
	public bool IsRefused => refusal.Length > 0;

	/// <summary>The reason when the page read failed.</summary>
	public string LoadFailure => loadFailure;

	/// <summary>Whether the page read failed.</summary>
	public bool HasLoadFailure => loadFailure.Length > 0;

	/// <summary>Whether any message is showing.</summary>
	public bool HasMessages => HasFailure || IsRefused || HasLoadFailure;

	/// <summary>The listing — shown when nothing else has the room.</summary>
	public bool ShowsListView => !Slip.IsOpen && !Register.IsOpen && !CommissionIsOpen;

	/// <summary>The register surface is open.</summary>
	public bool ShowsRegisterView => Register.IsOpen && !Slip.IsOpen;

	/// <summary>The commission surface is open.</summary>
	public bool ShowsCommissionView => CommissionIsOpen && !Slip.IsOpen;

	private bool CommissionIsOpen => CommissionSurface?.IsOpen ?? false;

	/// <summary>The slip surface is open.</summary>
	public bool ShowsSlipView => Slip.IsOpen;

	/// <summary>Whether to paint the tiles and table.</summary>
	public bool ShowsContent => hasLoaded && !IsRefused && !HasLoadFailure;

	/// <summary>Whether to paint the summary tiles.</summary>
	public bool ShowsTiles => ShowsContent && list is not null;

	/// <summary>Whether to paint the table.</summary>
	public bool ShowsTable => ShowsContent && allRows.Count > 0;

	/// <summary>The shop has no one on it yet — the friendly empty note.</summary>
	public bool IsEmptyShop => ShowsContent && allRows.Count == 0;

	/// <summary>The search leaves nobody — distinct from an empty shop.</summary>
	public bool IsNoMatch => ShowsContent && allRows.Count > 0 && Rows.Count == 0;

	/// <summary>Whether Pay everyone is offered: someone can still be paid up to today.</summary>
	public bool CanPayEveryone => ShowsContent && allRows.Count > 0
		&& people.Any(person => person.CanBePaid && person.NextFrom is { } from && from <= services.Today())
		&& services.Permissions.Has(Permissions.PayPay);

	/// <summary>Whether give advance is offered.</summary>
	public bool CanGive => ShowsContent && allRows.Count > 0
		&& services.Permissions.Has(Permissions.PayAdvance);

	/// <summary>Whether setting opening balances is offered.</summary>
	public bool CanOpening => ShowsContent && allRows.Count > 0
		&& (services.Permissions.Has(Permissions.PayPay) || services.Permissions.Has(Permissions.PayAdvance));

	/// <summary>Whether the double-pay flag is showing.</summary>
	public bool HasFlag => ShowsContent && flag is not null;

	/// <summary>Whether any dialog is open.</summary>
	public bool IsAnyDialogOpen => Pay.IsOpen || Everyone.IsOpen || Advance.IsOpen
		|| Loan.IsOpen || Opening.IsOpen || Person.IsOpen || Slip.IsVoidOpen || Share.IsOpen;

	/// <summary>Where the open dialog sits.</summary>
	public ModalDialogPlacement DialogPlacement => Person.IsOpen
		? ModalDialogPlacement.InlineEnd : ModalDialogPlacement.Centre;

	/// <summary>The open dialog's width.</summary>
	public double DialogWidth => Pay.IsOpen ? PayWidth
		: Everyone.IsOpen ? EveryoneWidth : Advance.IsOpen ? AdvanceWidth
		: Loan.IsOpen ? LoanWidth : Opening.IsOpen ? OpeningWidth
		: Person.IsOpen ? PersonWidth : Share.IsOpen ? ShareWidth
		: VoidWidth;

	/// <summary>The open dialog's heading, for a screen reader.</summary>
	public string DialogAccessibleName => Pay.IsOpen ? Pay.Title
		: Everyone.IsOpen ? Everyone.Title : Advance.IsOpen ? Advance.Title
		: Loan.IsOpen ? Loan.Title : Opening.IsOpen ? Opening.Title
		: Person.IsOpen ? Person.Title : Slip.IsVoidOpen ? Slip.VoidTitle
		: Share.IsOpen ? Share.Title : string.Empty;

	/// <inheritdoc />
	public void OnShown(bool firstTime)
	{
		// The first showing is skipped here; later showings reload the list, and reopen the
		// register if it was left open, so both show changes made elsewhere.
		if (firstTime || disposed)
		{
			return;
		}
		_ = LoadAsync();
		if (Register.IsOpen)
		{
			_ = Register.OpenAsync();
		}
	}

	/// <inheritdoc />
	public void OnHidden()
	{
	}

	/// <summary>Reads the page.</summary>
	/// <param name="cancellationToken">Stops the page.</param>
	public async Task LoadAsync(CancellationToken cancellationToken = default)
	{
		if (disposed)
		{
			return;
		}
		// Each load takes a new generation number; a read that finishes after a newer load has
		// started, or after Dispose, is dropped here, so an older read cannot overwrite a newer
		// one.
		int mine = ++generation;
		try
		{
			UserActor actor = services.Actors.BeginActionAs();
			DateOnly today = services.Today();
			(var read, string? failed, var estimates, var doubles) = await Task.Run(
				() => ReadAsync(actor, today, cancellationToken),
				cancellationToken).ConfigureAwait(true);
			// Checked again after the await, because Dispose or a later LoadAsync may have run
			// while the read was off the UI thread.
			if (disposed || mine != generation)
			{
				return;
			}
			if (failed is not null || read is null)
			{
				list = null;
				refusal = failed ?? services.Localiser.Text(StaffPayStringKeys.PageRefused);
				loadFailure = string.Empty;
			}
			else
			{
				list = read;
				refusal = string.Empty;
				loadFailure = string.Empty;
				people = read.Rows;
				flag = doubles;
				Build(read, estimates);
			}
			hasLoaded = true;
			Refresh();
			// A payslip asked for before the first load is held until now and opened once only; it
			// is cleared before the await so a reload that overlaps does not open it twice.
			if (startAtPayslip is { } payslipUid)
			{
				startAtPayslip = null;
				await Slip.OpenAsync(payslipUid, cancellationToken).ConfigureAwait(true);
			}
		}
		catch (OperationCanceledException)
		{
			// Leaving the page needs no message.
		}
		catch (Exception exception) when (exception is not OutOfMemoryException)
		{
			// A failure from a read that has been superseded is ignored the same way as a late
			// success, so it cannot hide a newer good page.
			if (!disposed && mine == generation)
			{
				hasLoaded = true;
				loadFailure = services.Localiser.Text(StaffPayStringKeys.PageFailed);
				Refresh();
			}
		}
	}

	/// <summary>The pay dialogue opens for a person.</summary>
	/// <param name="staffUid">Who.</param>
	public void OpenPay(Guid staffUid)
	{
		// Nobody off the list opens the pay dialogue, and without pay permission the press does
		// nothing.
		PayListRow? row = people.FirstOrDefault(candidate => candidate.StaffUid == staffUid);
		if (row is null || !services.Permissions.Has(Permissions.PayPay) || IsAnyDialogOpen)
		{
			return;
		}
		ClearMessages();
		_ = Pay.OpenAsync(
			row.StaffUid, row.Name, wording.Basis(row.Basis), services.Today());
	}

	/// <summary>
	/// The pay dialogue opens for a person who may no longer be on the list.
	/// </summary>
	/// <param name="staffUid">The person.</param>
	/// <param name="name">Their name.</param>
	public void OpenPayAfterLeaving(Guid staffUid, string name)
	{
		// Unlike OpenPay, this does not look the person up in the list, so someone who has left
		// can still be paid; no basis text is given.
		if (!services.Permissions.Has(Permissions.PayPay) || IsAnyDialogOpen)
		{
			return;
		}
		ClearMessages();
		_ = Pay.OpenAsync(staffUid, name, string.Empty, services.Today());
	}

	/// <summary>Pay everyone.</summary>
	public void BeginPayEveryone()
	{
		if (!CanPayEveryone || IsAnyDialogOpen)
		{
			return;
		}
		ClearMessages();
		_ = Everyone.OpenAsync(services.Today());
	}

	/// <summary>Give an advance.</summary>
	/// <param name="staffUid">Who it is for, when one person is to be chosen.</param>
	public void OpenAdvance(Guid? staffUid)
	{
		// Unlike the other openers this does not check for an open dialogue.
		if (!services.Permissions.Has(Permissions.PayAdvance))
		{
			return;
		}
		ClearMessages();
		_ = Advance.OpenAsync(staffUid);
	}

	/// <summary>Give a loan.</summary>
	public void BeginLoan()
	{
		if (!CanGive || IsAnyDialogOpen)
		{
			return;
		}
		ClearMessages();
		_ = Loan.OpenAsync(null);
	}

	/// <summary>Set opening balances.</summary>
	public void BeginOpening()
	{
		if (!CanOpening || IsAnyDialogOpen)
		{
			return;
		}
		ClearMessages();
		PayViewTasks.Observe(Opening.OpenAsync());
	}

	/// <summary>Set one staff details.</summary>
	/// <param name="staffUid">Who.</param>
	public void OpenPerson(Guid staffUid)
	{
		PayListRow? row = people.FirstOrDefault(candidate => candidate.StaffUid == staffUid);
		if (row is null || IsAnyDialogOpen)
		{
			return;
		}
		ClearMessages();
		Person.Open(row);
	}

	/// <summary>Commission opens the owner-only staging area for this page.</summary>
	public void BeginCommission()
	{
		if (CommissionSurface is null || IsAnyDialogOpen)
		{
			return;
		}
		ClearMessages();
		// The commission content is given to the view only on the first open, so an unused surface
		// is never built; after that it stays attached.
		if (!commissionOpenedOnce)
		{
			commissionOpenedOnce = true;
			Notify(nameof(CommissionContent));
		}
		_ = CommissionSurface.OpenAsync();
	}

	/// <summary>Open the pay register surface.</summary>
	public void BeginRegister()
	{
		if (IsAnyDialogOpen)
		{
			return;
		}
		ClearMessages();
		_ = Register.OpenAsync();
	}

	/// <summary>Start the page on one payslip.</summary>
	/// <param name="payslipUid">The payslip.</param>
	public void StartAtPayslip(Guid payslipUid)
	{
		if (payslipUid == Guid.Empty)
		{
			return;
		}
		// Before the first load the payslip is parked and opened by LoadAsync once the list is in.
		if (hasLoaded)
		{
			OpenPayslip(payslipUid);
		}
		else
		{
			startAtPayslip = payslipUid;
		}
	}

	/// <summary>Open a payslip and its sheet.</summary>
	/// <param name="payslipUid">The payslip.</param>
	public void OpenPayslip(Guid payslipUid)
	{
		ClearMessages();
		_ = Slip.OpenAsync(payslipUid);
	}
	/// <summary>Save behind the open dialogue.</summary>
	public Task SaveAsync()
		=> Pay.IsOpen ? Pay.SaveAsync()
		: Everyone.IsOpen ? Everyone.SaveAsync()
		: Advance.IsOpen ? Advance.SaveAsync()
		: Loan.IsOpen ? Loan.SaveAsync()
		: Opening.IsOpen ? Opening.SaveAsync()
		: Person.IsOpen ? Person.SaveAsync()
		: Share.IsOpen ? Share.SubmitAsync() : Task.CompletedTask;

	/// <inheritdoc />
	public bool Escape()
	{
		// Escape goes to the first open dialogue in a fixed order and returns whatever it answers,
		// so a dialogue can refuse to close; the share sheet and slip are asked next, then the
		// register and commission surfaces are closed.
		if (Pay.IsOpen)
		{
			return Pay.Escape();
		}
		if (Everyone.IsOpen)
		{
			return Everyone.Escape();
		}
		if (Advance.IsOpen)
		{
			return Advance.Escape();
		}
		if (Loan.IsOpen)
		{
			return Loan.Escape();
		}
		if (Opening.IsOpen)
		{
			return Opening.Escape();
		}
		if (Person.IsOpen)
		{
			return Person.Escape();
		}
		// Share and Slip each say whether they took the key themselves, so their open state is not
		// checked here.
		if (Share.Escape())
		{
			return true;
		}
		if (Slip.Escape())
		{
			return true;
		}
		if (Register.IsOpen)
		{
			Register.Close();
			return true;
		}
		if (CommissionIsOpen)
		{
			CommissionSurface!.Close();
			return true;
		}
		return false;
	}

	/// <summary>Clears the notice and the failure.</summary>
	public void ClearMessages()
	{
		notice = string.Empty;
		noticePayslip = null;
		Notify(nameof(CanShareNotice));
		failure = string.Empty;
		Notify(nameof(NoticeText));
		Notify(nameof(HasNotice));
		Notify(nameof(FailureText));
		Notify(nameof(HasFailure));
		Notify(nameof(HasMessages));
	}

	/// <inheritdoc />
	public void Notice(string sentence)
	{
		if (disposed)
		{
			return;
		}
		notice = sentence;
		noticePayslip = null;
		failure = string.Empty;
		// An empty sentence clears the banner without raising a toast.
		if (sentence.Length > 0)
		{
			services.Notifier?.Info(sentence);
		}
		Notify(nameof(NoticeText));
		Notify(nameof(HasNotice));
		Notify(nameof(CanShareNotice));
		Notify(nameof(FailureText));
		Notify(nameof(HasFailure));
		Notify(nameof(HasMessages));
	}

	/// <inheritdoc />
	public void NoticeWithPayslip(string sentence, PayslipRef payslip)
	{
		ArgumentNullException.ThrowIfNull(payslip);
		// Notice clears noticePayslip, so the payslip has to be set after it, or it would be lost.
		Notice(sentence);
		noticePayslip = payslip;
		Notify(nameof(CanShareNotice));
	}

	/// <inheritdoc />
	public void SharePayslip(PayslipRef payslip)
	{
		ArgumentNullException.ThrowIfNull(payslip);
		if (!IsAnyDialogOpen)
		{
			PayViewTasks.Observe(Share.BeginAsync(payslip));
		}
	}

	/// <summary>Shares the notice's payslip.</summary>
	public void ShareNoticePayslip()
	{
		PayslipRef? payslip = noticePayslip;
		if (payslip is not null && !IsAnyDialogOpen)
		{
			PayViewTasks.Observe(Share.BeginAsync(payslip));
		}
	}

	/// <inheritdoc />
	void IPayPageHost.Failure(string sentence)
	{
		if (disposed)
		{
			return;
		}
		// A failure and a notice never show together; each one clears the other.
		failure = sentence;
		notice = string.Empty;
		noticePayslip = null;
		Notify(nameof(NoticeText));
		Notify(nameof(HasNotice));
		Notify(nameof(CanShareNotice));
		Notify(nameof(FailureText));
		Notify(nameof(HasFailure));
		Notify(nameof(HasMessages));
	}

	/// <inheritdoc />
	public void Changed() => _ = LoadAsync();

	/// <inheritdoc />
	public void SurfaceChanged()
	{
		foreach (string name in new[]
		{
			nameof(IsAnyDialogOpen), nameof(DialogPlacement), nameof(DialogWidth),
			nameof(DialogAccessibleName), nameof(ShowsListView), nameof(ShowsRegisterView),
			nameof(ShowsSlipView), nameof(ShowsCommissionView),
		})
		{
			Notify(name);
		}
	}

	/// <inheritdoc />
	public void Dispose()
	{
		// Marking disposed and bumping the generation makes any read still running drop its
		// result.
		disposed = true;
		++generation;
		Pay.Dispose();
		Everyone.Dispose();
		Register.Dispose();
		CommissionSurface?.Dispose();
	}

	/// <inheritdoc />
	[MemberNotNull(nameof(TableChrome))]
	protected override void Resolve()
	{
		Words = wording.Words();
		TableChrome = TableChromeText.From(services.Localiser, services.Formatter);
		EscapeKey = wording.EscapeKey;
		FindKey = wording.FindKey;
		PayEveryoneText = wording.Text(StaffPayStringKeys.PayEveryone,
			("date", wording.ShortDate(services.Today())));
		// A language change rebuilds the rows and tiles from the list already read, with no new
		// read; the held days are copied so Build's reassignment of heldDays does not work on the
		// dictionary being passed in.
		PayList? read = list;
		if (read is not null)
		{
			Build(read, new Dictionary<Guid, DateOnly>(heldDays));
		}
		// The null checks are needed because the base constructor may call Resolve before these
		// dialogues are assigned; the constructor's own last call covers them later.
		Pay?.Refresh();
		Everyone?.Refresh();
		Advance?.Refresh();
		Loan?.Refresh();
		Opening?.Refresh();
		Person?.Refresh();
		Slip?.Refresh();
		Share?.Refresh();
		Register?.Refresh();
		CommissionSurface?.Refresh();
		Notify(nameof(CommissionLinkText));
	}


	// --- reading ---

	private async Task<(PayList?, string?, IReadOnlyDictionary<Guid, DateOnly>, PayDoubleCount?)> ReadAsync(
		UserActor actor, DateOnly today, CancellationToken cancellationToken)
	{
		GuardedOutcome<PayView<PayList>> read = await services.ReadList
			.InvokeAsync(actor, new PayListRequest(today), cancellationToken)
			.ConfigureAwait(false);
		string? refused = read.Verdict switch
		{
			GuardVerdict.PermissionDenied => services.Localiser.Text(StaffPayStringKeys.PageRefused),
			GuardVerdict.LicenceLocked => services.Localiser.Text(AccessStringKeys.LockedBackOffice),
			_ => wording.Refusal(read) ?? (read.Result is { } view ? wording.Refusal(view.Verdict) : null),
		};
		PayList? snapshot;
		// A refusal wins over any data; with no refusal but no snapshot, the generic page refusal
		// is returned, so the caller always gets a message whenever the list is null.
		if (refused is not null || (snapshot = read.Result?.Value) is null)
		{
			return (null,
				refused ?? services.Localiser.Text(StaffPayStringKeys.PageRefused),
				new Dictionary<Guid, DateOnly>(), null);
		}
		// Only people with held days get the extra estimate read, one call each and one after
		// another; only the first held day is kept, for the exit note.
		Dictionary<Guid, DateOnly> held = [];
		foreach (PayListRow row in snapshot.Rows.Where(row => row.HeldDays > 0))
		{
			GuardedOutcome<PayView<PayEstimate>> estimate = await services.ReadEstimate
				.InvokeAsync(actor, new PayEstimateRequest(row.StaffUid, today),
					cancellationToken).ConfigureAwait(false);
			// Estimates that come back empty or refused add no entry, and the row then shows no
			// exit note.
			if (estimate.Result?.Value is { HeldDays: { Count: > 0 } days })
			{
				held[row.StaffUid] = days[0];
			}
		}
		return (snapshot, null, held, services.Sources.DoubleCount(today));
	}

	private void Build(PayList read, IReadOnlyDictionary<Guid, DateOnly> held)
	{
		heldDays = held;
		allRows.Clear();
		foreach (PayListRow row in read.Rows)
		{
			allRows.Add(RowOf(row, read.AsOf, held));
		}
		Tiles = TilesOf(read);
		BuildFlag();
		Filter();
	}

	private PayListRowViewModel RowOf(PayListRow row, DateOnly asOf,
		IReadOnlyDictionary<Guid, DateOnly> held)
	{
		(string certain, BalanceDirection direction) = wording.Balance(
			row.Balances, PayWording.FirstName(row.Name));
		bool clear = row.Refusal is null;
		string paid = row.PaidThrough is { } through
			? wording.Text(StaffPayStringKeys.PaidUpTo, ("date", wording.ShortDate(through)))
			: services.Localiser.Text(StaffPayStringKeys.NoPayslipYet);
		// The pay-from date only shows for someone with no payslip yet; after that the paid-up-to
		// date stands alone.
		string next = row.PaidThrough is null && row.NextFrom is { } from
			? wording.Text(StaffPayStringKeys.PayFrom,
				("date", wording.ShortDate(from)))
			: string.Empty;
		string loan = row.Balances.Loan.ScaledUnits > 0
			? row.Instalment.ScaledUnits > 0
				? wording.Text(StaffPayStringKeys.LoanLine,
					("left", wording.Money(row.Balances.Loan)),
					("instalment", wording.Money(row.Instalment)))
				: wording.Text(StaffPayStringKeys.LoanLineNoInstalment,
					("left", wording.Money(row.Balances.Loan)))
			: string.Empty;
		string exitMissing = row.HeldDays > 0 && held.TryGetValue(row.StaffUid, out DateOnly leftOn)
			? wording.Text(StaffPayStringKeys.ExitMissing, ("date", wording.ShortDate(leftOn)))
			: string.Empty;
		// Rows with a refusal show the nothing-new words in place of an amount, and TilesOf leaves
		// them out of the earned total too.
		string earned = clear
			? wording.Money(row.EarnedSince)
			: services.Localiser.Text(StaffPayStringKeys.NothingNew);
		// A leaver with commission owed after leaving shows that amount in place of the period
		// range; the range only shows for rows with no refusal.
		string cutoff = row is { LeftOn: not null, CommissionOwedAfterLeaving: { } owedAfter }
			? wording.Text(StaffPayStringKeys.LeftCommissionOwed,
				("date", wording.ShortDate(row.LeftOn!.Value)), ("amount", wording.Money(owedAfter)))
			: clear && row.NextFrom is { } elapsed
				? wording.Range(elapsed, asOf)
				: string.Empty;
		return new PayListRowViewModel(
			row, row.Name, wording.Basis(row.Basis), paid, next, earned, cutoff,
			exitMissing, certain, direction, loan,
			row.HeldDays > 0 ? services.Localiser.Text(StaffPayStringKeys.Held) : string.Empty,
			services.Permissions.Has(Permissions.PayPay),
			wording.Text(StaffPayStringKeys.PayRowName, ("name", row.Name)),
			wording.Text(StaffPayStringKeys.OpenPerson, ("name", row.Name)));
	}

	private IReadOnlyList<SummaryTileItem> TilesOf(PayList read)
	{
		// These counts pick the tile notes: none, one person by name, or a plural count.
		IReadOnlyList<PayListRow> owed = [.. read.Rows.Where(row => row.Balances.Owed.ScaledUnits > 0)];
		IReadOnlyList<PayListRow> advances = [.. read.Rows.Where(row => row.Balances.Advance.ScaledUnits > 0)];
		IReadOnlyList<PayListRow> loans = [.. read.Rows.Where(row => row.Balances.Loan.ScaledUnits > 0)];
		Money earned = Money.Zero(services.Currency);
		foreach (PayListRow row in read.Rows.Where(candidate => candidate.Refusal is null))
		{
			earned += row.EarnedSince;
		}
		string owedNote = owed.Count switch
		{
			0 => services.Localiser.Text(StaffPayStringKeys.TileOwedNone),
			1 => wording.Text(StaffPayStringKeys.TileOwedOne, ("name", owed[0].Name)),
			_ => wording.Plural(StaffPayStringKeys.TileOwedMany, owed.Count),
		};
		string advanceNote = advances.Count switch
		{
			0 => services.Localiser.Text(StaffPayStringKeys.TileAdvancesNone),
			1 => wording.Text(StaffPayStringKeys.TileAdvancesOne, ("name", advances[0].Name),
				("amount", wording.Money(advances[0].Balances.Advance))),
			_ => wording.Plural(StaffPayStringKeys.TileAdvancesMany, advances.Count),
		};
		string loanNote = loans.Count switch
		{
			0 => services.Localiser.Text(StaffPayStringKeys.TileLoansNone),
			1 => wording.Text(StaffPayStringKeys.TileLoansOne, ("name", loans[0].Name),
				("instalment", wording.Money(loans[0].Instalment))),
			_ => wording.Plural(StaffPayStringKeys.TileLoansMany, loans.Count),
		};
		return
		[
			Tile("owed", Words["tile_owed"], read.Totals.Owed, owedNote, StatTone.Neutral),
			Tile("earned", Words["tile_earned"], earned, Words["tile_earned_desc"], StatTone.Neutral),
			Tile("advances", Words["tile_advances"], read.Totals.Advance, advanceNote, StatTone.Warn),
			Tile("loans", Words["tile_loans"], read.Totals.Loan, loanNote, StatTone.Warn),
		];
	}

	private SummaryTileItem Tile(string key, string label, Money amount, string description,
		StatTone tone) => new(key, label, StaffPayMoneyText.Plain(services.Formatter, amount),
		description, tone, Affix.Text, Affix.Before);

	private void BuildFlag()
	{
		PayDoubleCount? done = flag;
		if (done is null)
		{
			FlagLead = string.Empty;
			FlagText = string.Empty;
			return;
		}
		// A single earlier payment is described in full, with the note when there is one; more
		// than one shows only the count and total.
		if (done.Count == 1)
		{
			string detail = done.Note.Length > 0
				? wording.Text(StaffPayStringKeys.FlagDetail, ("number", done.Number),
					("note", done.Note), ("amount", wording.Money(done.Total)),
					("date", wording.ShortDate(done.Day)))
				: wording.Text(StaffPayStringKeys.FlagDetailNoNote, ("number", done.Number),
					("amount", wording.Money(done.Total)), ("date", wording.ShortDate(done.Day)));
			FlagLead = Words["flag_lead"];
			FlagText = wording.Text(StaffPayStringKeys.FlagText, ("detail", detail));
		}
		else
		{
			FlagLead = Words["flag_many_lead"];
			FlagText = wording.Text(StaffPayStringKeys.FlagManyText,
				("count", services.Formatter.Count(done.Count)),
				("amount", wording.Money(done.Total)));
		}
	}

	private void Filter()
	{
		// The search is trimmed, and an empty search matches everyone; names are compared without
		// case under the current culture.
		string text = searchText.Trim();
		shownRows.Clear();
		foreach (PayListRowViewModel row in allRows)
		{
			if (text.Length == 0
				|| row.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase))
			{
				shownRows.Add(row);
			}
		}
		// Clamped again after filtering because the set of rows has changed; PageCount is always
		// at least 1, so the upper bound never drops below 0.
		pageIndex = Math.Clamp(pageIndex, 0, PageCount - 1);
		Slice();
		foreach (string name in new[]
		{
			nameof(IsNoMatch), nameof(ShowsTable), nameof(IsEmptyShop),
			nameof(CurrentPage), nameof(PageCount), nameof(TotalRows),
		})
		{
			Notify(name);
		}
	}

	private void Slice()
		=> Rows.ReplaceAll(shownRows.Skip(pageIndex * PageSize).Take(PageSize));
}
