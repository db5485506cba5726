/*
 * Shows one finished payslip and runs its two-step void and its share. OpenAsync reads the payslip
 * off the UI thread, keeps it in shown, works out whether it is the person's latest run, and then
 * calls Resolve to rebuild every display string and list from that record. BeginVoid, KeepPayslip
 * and ConfirmVoidAsync move between the plain view and the void confirmation, with busy stopping
 * overlapping actions. Every state change ends with Refresh followed by host.SurfaceChanged. After
 * a successful void the page reopens itself so it shows the stored voided record.
 */
namespace TalroVia.Presentation.Features.StaffPay;

using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Views;
using TalroVia.Presentation.ViewModels;

/// <summary>The payslip page: one finished payslip (the permanent record), its void confirmation,
/// and the local share.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed class PayslipPageViewModel : LocalisedViewModel {

	/// <summary>
	/// Injected collaborators are checked for null in the constructor and never reassigned;
	/// workingRows is built from the same wording so both format rows alike.
	/// </summary>
	private readonly StaffPayPageServices services;
	private readonly PayWording wording;
	private readonly IPayPageHost host;
	private readonly PayWorkingRows workingRows;

	/// <summary>
	/// Null whenever the page is closed; Resolve and every command read it to decide what exists to
	/// show or act on.
	/// </summary>
	private PayslipDetail? shown;
	/// <summary>
	/// busy is true only while ConfirmVoidAsync awaits the void; Close and KeepPayslip refuse to
	/// act while it is set.
	/// </summary>
	private bool isOpen, isVoidOpen, busy, isLatest;
	/// <summary>
	/// Each OpenAsync call takes the next number, so only the most recent call may apply its result
	/// or report a failure.
	/// </summary>
	private int generation;
	private string voidRefusal = string.Empty;

	public PayslipPageViewModel(StaffPayPageServices services, PayWording wording, IPayPageHost host) {
		ArgumentNullException.ThrowIfNull(services);
		ArgumentNullException.ThrowIfNull(wording);
		ArgumentNullException.ThrowIfNull(host);
		this.services = services;
		this.wording = wording;
		this.host = host;
		workingRows = new PayWorkingRows(wording);
		// Resolve runs with nothing shown, so Words and the void keep and hint strings exist
		// before the first open.
		Resolve();
	}

	//* ------------------------------------------------------------------ //

	public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();
	public string EscapeKey { get; private set; } = string.Empty;
	public bool IsOpen => isOpen;
	public bool ShowsPayslip => isOpen && shown is not null;
	public string Number { get; private set; } = string.Empty;
	public string Status { get; private set; } = string.Empty;
	public StatusTone StatusTone { get; private set; }
	public string Aside { get; private set; } = string.Empty;

	public IReadOnlyList<IdentityCell> Facts { get; private set; } = Array.Empty<IdentityCell>();
	public IReadOnlyList<WorkingRow> WorkingRows { get; private set; } = Array.Empty<WorkingRow>();
	public IReadOnlyList<IdentityCell> Did { get; private set; } = Array.Empty<IdentityCell>();
	public string FooterText { get; private set; } = string.Empty;

	/// <summary>The void block: when, who, why; and what gave back to the advance.</summary>
	public string VoidedInfo { get; private set; } = string.Empty;
	public bool HasVoidedInfo => VoidedInfo.Length > 0;
	public string VoidedAdvance { get; private set; } = string.Empty;
	public bool HasVoidedAdvance => VoidedAdvance.Length > 0;

	/// <summary>Void stands only for the latest paid run and only with PayVoid.</summary>
	public bool CanVoid => shown is { Payslip.Stands: true } && isLatest && services.Permissions.Has(Permissions.PayVoid);

	/// <summary>Sharing is local: only the document store, so it is offered whenever something
	/// stands and the clerk can read pay — a payslip may always be handed over.</summary>
	public bool CanShare => shown is { Payslip.Stands: true } && services.Sharing is not null
		&& services.Permissions.Has(Permissions.PayView);
	public string ShareText => services.Localiser.Text(PayslipShareStringKeys.Button);

	public bool IsVoidOpen => isVoidOpen;
	public string VoidTitle { get; private set; } = string.Empty;
	public string VoidQuestion { get; private set; } = string.Empty;
	public string VoidConsequence { get; private set; } = string.Empty;
	public string VoidKeep { get; private set; } = string.Empty;
	public string VoidKeepLine { get; private set; } = string.Empty;
	public string VoidHint { get; private set; } = string.Empty;
	public IReadOnlyList<ReasonChoice> VoidReasons { get; private set; } = [];
	public string VoidRefusal => voidRefusal;
	public bool HasVoidRefusal => voidRefusal.Length > 0;

	/// <summary>Open one finished payslip by guid. Refusal surfaces through the host's failure.</summary>
	public async Task<bool> OpenAsync(Guid payslipUid, CancellationToken cancellationToken = default) {
		// If a second open starts before this read returns, generation moves past mine and this
		// result is discarded.
		int mine = ++generation;
		try {
			var actor = services.Actors.BeginActionAs();
			var outcome = await Task.Run(
				() => services.ReadPayslip.InvokeAsync(actor, payslipUid, cancellationToken), cancellationToken)
				.ConfigureAwait(true);
			// A superseded open returns false silently; the newer call owns the page and any
			// failure message.
			if (mine != generation) {
				return false;
			}
			// A refusal on the call itself wins; only when there is none is the payslip view's own
			// verdict checked.
			var refusal = wording.Refusal(outcome)
				?? (outcome.Result is { } view ? wording.Refusal(view.Verdict) : null);
			var read = outcome.Result?.Value;
			if (refusal is not null || read is null) {
				// Falls back to the generic page-failed text when the read neither refused nor
				// returned a payslip.
				host.Failure(refusal ?? services.Localiser.Text(StaffPayStringKeys.PageFailed));
				return false;
			}
			shown = read;
			voidRefusal = string.Empty;
			isVoidOpen = false;
			// "The row shows this payslip's end": the row paid through this exact day.
			isLatest = host.People.Any(row => row.StaffUid == read.Payslip.StaffUid
				&& row.PaidThrough == read.Payslip.To);
			// Resolve runs after shown and isLatest are set, and before isOpen and Refresh, so the
			// view never sees an open page with stale text.
			Resolve();
			isOpen = true;
			Refresh();
			host.SurfaceChanged();
			return true;
		} catch (OperationCanceledException) {
			return false;
		} catch (Exception exception) when (exception is not OutOfMemoryException) {
			// An error from a superseded open is dropped rather than shown over the newer page.
			if (mine == generation) {
				host.Failure(services.Localiser.Text(StaffPayStringKeys.PageFailed));
			}
			return false;
		}
	}

	/// <summary>Close (never mid-void). The payslip values drop — the page shows no person.</summary>
	public void Close() {
		// A void in flight keeps the page open until ConfirmVoidAsync finishes.
		if (!isOpen || busy) {
			return;
		}
		isVoidOpen = false;
		// Clearing shown makes ShowsPayslip, CanVoid and CanShare false together.
		shown = null;
		isOpen = false;
		Refresh();
		host.SurfaceChanged();
	}

	/// <summary>Hand the shown payslip over. The caller picks the surface.</summary>
	public void BeginShare() {
		// Sharing is not offered while the void confirmation is on screen.
		if (CanShare && !isVoidOpen && shown is { } open) {
			host.SharePayslip(new PayslipRef(open.Payslip.Uid, open.Payslip.DocumentNumber,
				open.Payslip.StaffName));
		}
	}

	/// <summary>Void beat 1: show the consequence.</summary>
	public void BeginVoid() {
		// CanVoid already requires a standing, latest payslip and PayVoid permission.
		if (!CanVoid || isVoidOpen) {
			return;
		}
		voidRefusal = string.Empty;
		isVoidOpen = true;
		Refresh();
		host.SurfaceChanged();
	}

	/// <summary>"Keep the payslip": back to beat 0.</summary>
	public void KeepPayslip() {
		if (!isVoidOpen || busy) {
			return;
		}

		isVoidOpen = false;
		voidRefusal = string.Empty;
		Refresh();
		host.SurfaceChanged();
	}

	/// <summary>The void beat steps back; beat 0 closes the page.</summary>
	public bool Escape() {
		// The void confirmation is dismissed before the page itself is closed; false means nothing
		// was open, so the key was not consumed.
		if (isVoidOpen) {
			KeepPayslip();
			return true;
		}
		if (isOpen) {
			Close();
			return true;
		}
		return false;
	}

	/// <summary>Execute the void for the chosen reason. The page re-reads itself afterwards; the
	/// list refreshes through the host.</summary>
	public async Task<bool> ConfirmVoidAsync(ReasonChoice reason, CancellationToken cancellationToken = default) {
		ArgumentNullException.ThrowIfNull(reason);
		// read is captured here so the void, notice and reopen all use the same payslip even if
		// shown changes meanwhile.
		if (busy || !isVoidOpen || shown is not { } read) {
			return false;
		}
		busy = true;
		try {
			var actor = services.Actors.BeginActionAs();
			var outcome = await Task.Run(
					() => services.VoidSlip.InvokeAsync(
						actor, new VoidPayslip(read.Payslip.Uid, reason.Title), cancellationToken), cancellationToken)
				.ConfigureAwait(true);
			// When the call itself is not refused, Result is assumed present and its verdict
			// checked; a refusal keeps the confirmation open with the message.
			if ((wording.Refusal(outcome) ?? wording.Refusal(outcome.Result!.Verdict)) is { } refusal) {
				voidRefusal = refusal;
				return false;
			}
			isVoidOpen = false;
			voidRefusal = string.Empty;
			host.Notice(wording.Text(StaffPayStringKeys.NoticeVoided,
				("number", read.Payslip.DocumentNumber)));
			host.Changed();
			// busy is cleared before the reopen, so the reopened page is not left in the busy
			// state; finally clears it again on every path.
			busy = false;
			// The reopen's own result is ignored: the void already succeeded, and a failed reopen
			// reports through the host.
			await OpenAsync(read.Payslip.Uid, cancellationToken).ConfigureAwait(true);
			return true;
		} catch (Exception exception) when (exception is not OperationCanceledException
			&& exception is not OutOfMemoryException) {
			voidRefusal = services.Localiser.Text(StaffPayStringKeys.SaveFailed);
			return false;
		} finally {
			busy = false;
			Refresh();
			host.SurfaceChanged();
		}
	}

	//* ------------------------------------------------------------------ //

	protected override void Resolve() {
		// Every display value is reset first, so a page with nothing shown carries nothing from
		// the previous payslip.
		Words = wording.Words();
		EscapeKey = wording.EscapeKey;
		Number = string.Empty;
		Status = string.Empty;
		Aside = string.Empty;
		Facts = [];
		WorkingRows = [];
		Did = [];
		FooterText = string.Empty;
		VoidedInfo = string.Empty;
		VoidedAdvance = string.Empty;
		VoidTitle = string.Empty;
		VoidQuestion = string.Empty;
		VoidConsequence = string.Empty;
		VoidReasons = [];
		VoidKeep = Words["void_keep"];
		VoidKeepLine = Words["void_keep_line"];
		VoidHint = Words["void_hint"];
		// The keep and hint strings above stay filled even with no payslip; everything below needs
		// one.
		if (shown is not { } read) {
			return;
		}
		var payslip = read.Payslip;
		string first = PayWording.FirstName(payslip.StaffName);
		Number = payslip.DocumentNumber;
		FooterText = Words["slip_never"];
		Aside = wording.Text(StaffPayStringKeys.SlipBy,
			("name", payslip.MadeByName), ("when", services.Formatter.DateAndTime(payslip.MadeAt)));

		// Cash due after recoveries. Example: Net 1000, Recovered 200, Instalment 100 gives 700;
		// Paid 700 reads paid, Paid 300 part, Paid 0 unpaid; a void overrides all three.
		var settled = payslip.Net - payslip.Recovered - payslip.Instalment;
		if (payslip.Void is not null) {
			Status = Words["slip_badge_voided"];
			StatusTone = StatusTone.Danger;
		} else if (payslip.Paid >= settled) {
			Status = Words["slip_badge_paid"];
			StatusTone = StatusTone.Positive;
		} else {
			(Status, StatusTone) = payslip.Paid.IsZero
				? (Words["slip_badge_unpaid"], StatusTone.Warn)
				: (Words["slip_badge_part"], StatusTone.Warn);
		}

		Facts = BuildFacts(read);
		WorkingRows = BuildWorking(read);
		Did = BuildDid(read, first);

		if (payslip.Void is { } voided) {
			VoidedInfo = wording.Text(StaffPayStringKeys.SlipVoidedInfo,
				("when", services.Formatter.DateAndTime(voided.VoidedAt)),
				("name", voided.VoidedByName), ("reason", voided.Reason));
			// The advance line appears only when the void moved a positive amount back to the
			// advance.
			VoidedAdvance = voided.Reclassified.ScaledUnits > 0
				? wording.Text(StaffPayStringKeys.SlipVoidedAdvance,
					("amount", wording.Money(voided.Reclassified)))
				: string.Empty;
		}

		VoidTitle = wording.Text(StaffPayStringKeys.VoidTitle, ("number", payslip.DocumentNumber));
		VoidQuestion = Words["void_question"];
		VoidConsequence = wording.Text(StaffPayStringKeys.VoidConsequence,
			("name", payslip.StaffName),
			("range", wording.Range(payslip.From, payslip.To)));
		// The reason is recorded text and it lives on.
		VoidReasons = new ReasonChoice[] {
			new("mistake", Words["void_reason_mistake"], Words["void_reason_mistake_line"]),
			new("figures", Words["void_reason_figures"], Words["void_reason_figures_line"]),
			new("person", Words["void_reason_person"], Words["void_reason_person_line"]),
		};
	}

	/// <summary>
	/// Four fixed facts come first; pay basis and the two payment facts are added only when
	/// present, and the balance owed afterwards always comes last.
	/// </summary>
	private List<IdentityCell> BuildFacts(PayslipDetail read) {
		var payslip = read.Payslip;
		var facts = new List<IdentityCell> {
			new(Words["slip_f_person"], payslip.StaffName),
			new(Words["slip_f_period"], wording.Range(payslip.From, payslip.To)),
			new(Words["slip_f_made"], services.Formatter.DateAndTime(payslip.MadeAt)),
			new(Words["slip_f_by"], payslip.MadeByName),
		};
		if (read.Basis is { } basis) {
			facts.Add(new IdentityCell(Words["slip_f_pay"], PayText(basis)));
		}
		if (read.Payment is { } payment) {
			facts.Add(new IdentityCell(Words["slip_f_paid_from"], payment.AccountName));
			facts.Add(new IdentityCell(Words["slip_f_payment"], payment.DocumentNumber));
		}
		facts.Add(new IdentityCell(Words["slip_f_owed_after"],
			read.BalancesAfter.Pay.IsZero ? Words["slip_f_nothing"] : wording.Balance(read.BalancesAfter, payslip.StaffName).Text));
		return facts;
	}

	/// <summary>
	/// An overtime multiplier takes precedence over a fixed overtime rate; with neither, the plain
	/// basis text is returned.
	/// </summary>
	private string PayText(PayslipBasis basis) {
		var basisText = wording.Basis(new PayBasis(basis.EffectiveFrom, basis.Kind, basis.Amount));
		if (basis.OvertimeMultiplier is { } multiple) {
			return wording.Text(StaffPayRoundTwoStringKeys.SlipPayOvertimeMultiple,
				("basis", basisText), ("multiple", services.Formatter.Number(multiple, 2)));
		}
		return basis.OvertimePerHour is not { } fixedRate
			? basisText
			: wording.Text(StaffPayRoundTwoStringKeys.SlipPayOvertimeFixed,
				("basis", basisText), ("amount", wording.Money(fixedRate)));
	}

	/// <summary>
	/// Rows run in a fixed order: calculated and correction lines, the earned subtotal, additions,
	/// deductions and commission, advance recovery, instalment, then the payment total.
	/// </summary>
	private List<WorkingRow> BuildWorking(PayslipDetail read) {
		var payslip = read.Payslip;
		var rows = new List<WorkingRow>();
		foreach (var line in read.Lines.Where(line => line.Origin
			is PayslipLineOrigin.Calculated or PayslipLineOrigin.Correction)) {
			// The day the user marks shows who changed it and when, from the pay record's own log.
			var facts = PayLineFacts.Of(line);
			// Correction lines look up who changed the day by the line's From date; lines with no
			// entry keep their plain facts.
			if (line.Origin is PayslipLineOrigin.Correction && read.DayChangers.TryGetValue(line.From, out var changed)) {
				facts = facts with { ChangedBy = changed.ByName, ChangedOn = changed.On };
			}
			rows.AddRange(workingRows.Rows(facts));
		}
		// The subtotal is Earned plus Corrections, which equals the lines listed above it only
		// when the stored totals match those lines.
		rows.Add(workingRows.Row(Words["line_earned"], wording.Range(payslip.From, payslip.To),
			payslip.Earned + payslip.Corrections, WorkingRowKind.Subtotal));

		foreach (var line in read.Lines.Where(line => line.Origin is PayslipLineOrigin.Addition)) {
			rows.Add(workingRows.Row(PayLineFacts.Of(line)));
		}
		foreach (var line in read.Lines.Where(line => line.Origin is PayslipLineOrigin.Deduction or PayslipLineOrigin.Commission)) {
			rows.Add(workingRows.Row(PayLineFacts.Of(line)));
		}
		// Recovery and instalment rows appear only for positive amounts, so zero or negative
		// values add no row.
		if (payslip.Recovered.ScaledUnits > 0) {
			var note = workingRows.AdvanceNote(read.AdvanceDocuments);
			rows.Add(workingRows.Deduction(Words["line_advance_back"], note, payslip.Recovered));
		}
		if (payslip.Instalment.ScaledUnits > 0) {
			rows.Add(workingRows.Deduction(Words["line_instalment"], string.Empty, payslip.Instalment));
		}
		if (read.Payment is { } payment) {
			rows.Add(workingRows.Row(
				wording.Text(StaffPayStringKeys.SlipPaidFrom, ("account", payment.AccountName)),
				wording.Text(StaffPayStringKeys.SlipPaidNote,
					("number", payment.DocumentNumber), ("when", services.Formatter.DateAndTime(payment.MadeAt))),
				-payment.Amount, WorkingRowKind.Total));
		}
		return rows;
	}

	private List<IdentityCell> BuildDid(PayslipDetail read, string first) {
		var payslip = read.Payslip;
		var did = new List<IdentityCell>();
		// Example: Earned 800, Corrections 50, Additions 100, Deductions 30 gives wages of 920; a
		// negative result adds no wages cell.
		var wages = payslip.Earned + payslip.Corrections + payslip.Additions - payslip.Deductions;
		if (read.Payment is { } payment) {
			did.Add(new IdentityCell(payment.AccountName,
				wording.Text(StaffPayStringKeys.SlipDidDown, ("amount", wording.Money(payment.Amount)))));
		}
		if (!wages.IsNegative) {
			did.Add(new IdentityCell(Words["slip_did_wages"],
				wording.Text(StaffPayStringKeys.SlipDidWagesText, ("amount", wording.Money(wages)))));
		}
		if (!payslip.Commission.IsZero) {
			did.Add(new IdentityCell(wording.Text(StaffPayStringKeys.SlipDidCommission),
				wording.Text(StaffPayStringKeys.SlipDidCommissionText, ("amount", wording.Money(payslip.Commission)))));
		}
		// With advance still owed after this run the text names what is left; otherwise it says
		// the advance is cleared.
		if (payslip.Recovered.ScaledUnits > 0) {
			did.Add(new IdentityCell(Words["slip_did_advances"],
				read.BalancesAfter.Advance.ScaledUnits > 0
					? wording.Text(StaffPayStringKeys.SlipDidAdvancesDown,
						("amount", wording.Money(payslip.Recovered)), ("first", first),
						("left", wording.Money(read.BalancesAfter.Advance)))
					: wording.Text(StaffPayStringKeys.SlipDidAdvancesClear,
						("amount", wording.Money(payslip.Recovered)), ("first", first))));
		}
		if (payslip.Instalment.ScaledUnits > 0) {
			did.Add(new IdentityCell(Words["slip_did_loans"],
				wording.Text(StaffPayStringKeys.SlipDidLoansDown,
					("amount", wording.Money(payslip.Instalment)), ("left", wording.Money(read.BalancesAfter.Loan)))));
		}
		// With nothing owed the amount shown is the payment made, or the zero balance itself when
		// there was no payment.
		did.Add(new IdentityCell(Words["slip_did_owed"],
			read.BalancesAfter.Owed.IsZero
				? wording.Text(StaffPayStringKeys.SlipDidOwedNone, ("amount", wording.Money(read.Payment?.Amount ?? read.BalancesAfter.Owed)), ("first", first))
				: wording.Text(StaffPayStringKeys.SlipDidOwedSome, ("amount", wording.Money(read.BalancesAfter.Owed)), ("first", first))));
		return did;
	}
}
