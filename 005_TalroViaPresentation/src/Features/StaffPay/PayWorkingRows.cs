namespace TalroVia.Presentation.Features.StaffPay;

using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

/// <summary>The lines of the working, told for one person.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed class PayWorkingRows
{
	private readonly PayWording wording;

	/// <summary>Takes the wording the tab formats with.</summary>
	public PayWorkingRows(PayWording wording)
	{
		ArgumentNullException.ThrowIfNull(wording);
		this.wording = wording;
	}

	/// <summary>One line, as it appears: what it is, and what it makes money.</summary>
	public WorkingRow Row(PayLineFacts facts)
	{
		ArgumentNullException.ThrowIfNull(facts);
		var (label, note) = Describe(facts);
		// The negative flag is taken from the amount itself, so a deduction must already carry its
		// minus sign to show as one.
		return new WorkingRow(label, note, wording.Plain(facts.Amount), WorkingRowKind.Normal, facts.Amount.IsNegative);
	}

	/// <summary>One line, followed by the note it carries when it has one of its own.</summary>
	public IEnumerable<WorkingRow> Rows(PayLineFacts facts)
	{
		ArgumentNullException.ThrowIfNull(facts);
		yield return Row(facts);

		// The unmarked-days line follows only a salary line; its value row is muted and never
		// flagged negative, since the days were kept rather than taken.
		if (facts.Kind is PayLineKind.Salary && facts.NotMarkedDays > 0 && facts.NotMarkedValue is { } value)
			yield return new WorkingRow(
				wording.Plural(
					StaffPayRoundTwoStringKeys.NotMarkedLine,
					(int)Math.Ceiling(facts.NotMarkedDays),
					("count", wording.Formatter.Number(facts.NotMarkedDays, 0))),
				wording.Text(
					StaffPayRoundTwoStringKeys.NotMarkedKeptNote,
					("value", wording.Plain(value)),
					("rate", wording.Rate(facts.Rate)),
					("salary", facts.Salary is { } salary ? wording.Plain(salary) : string.Empty),
					("divisor", wording.Formatter.Count(facts.Divisor))),
				wording.Plain(value),
				WorkingRowKind.Muted,
				false);
	}

	/// <summary>A line the working states as itself: label, note, value and a kind.</summary>
	public WorkingRow Row(string label, string note, Money amount, WorkingRowKind kind = WorkingRowKind.Normal) =>
		new(label, note, wording.Plain(amount), kind, amount.IsNegative);

	/// <summary>A deduction, shown the way the working shows it: as an amount taken away.</summary>
	public WorkingRow Deduction(string label, string note, Money amount) =>
		Row(label, note, -amount, WorkingRowKind.Normal);

	/// <summary>The name a loan has in the working: the document it was taken on, or a word for a carried balance.</summary>
	public string LoanName(LoanStanding loan)
	{
		ArgumentNullException.ThrowIfNull(loan);
		// An empty document number means the balance was carried, not taken on a document.
		return loan.DocumentNumber.Length > 0
			? loan.DocumentNumber
			: wording.Text(StaffPayRoundTwoStringKeys.LoanCarried);
	}

	/// <summary>Where one slice of an instalment came out, per loan of it.</summary>
	public IReadOnlyList<string> LoanShares(PaySettlement settlement, IReadOnlyList<LoanStanding> loans)
	{
		ArgumentNullException.ThrowIfNull(settlement);
		ArgumentNullException.ThrowIfNull(loans);
		var lines = new List<string>();
		foreach (var share in settlement.LoanShares)
		{
			// A share whose loan is not in the list is named as a carried balance, and what is
			// left falls back to the share's own amount; a listed loan is left its balance less the share.
			var loan = loans.FirstOrDefault(candidate => candidate.LoanUid == share.LoanUid);
			lines.Add(wording.Text(
				StaffPayRoundTwoStringKeys.LoanShareLine,
				("loan", loan is null ? wording.Text(StaffPayRoundTwoStringKeys.LoanCarried) : LoanName(loan)),
				("taken", wording.Money(share.Amount)),
				("left", wording.Money(loan is null ? share.Amount : loan.Outstanding - share.Amount))));
		}

		return lines;
	}

	/// <summary>The documents a line of the working came out of, in the notes the ledger kept.</summary>
	public string AdvanceNote(IReadOnlyList<HeldAdvance> advances)
	{
		ArgumentNullException.ThrowIfNull(advances);
		// Each advance is written with or without its note, and the entries are joined with "; ";
		// an empty list gives an empty string.
		return string.Join("; ", advances.Select(advance => advance.Note.Length > 0
			? wording.Text(
				StaffPayRoundTwoStringKeys.AdvanceNote,
				("number", advance.DocumentNumber),
				("date", wording.Range(advance.Day, advance.Day)),
				("note", advance.Note))
			: wording.Text(
				StaffPayRoundTwoStringKeys.AdvanceNoteBare,
				("number", advance.DocumentNumber),
				("date", wording.Range(advance.Day, advance.Day)))));
	}

	/// <summary>The lines the working for one estimate is made of, this record's and the held corrections, in slip order.</summary>
	/// <remarks>Empty when the estimate refuses an answer: a refusal has no working, only the line under the name.</remarks>
	public List<WorkingRow> Estimate(
		PayEstimate read,
		PaySettlement settled,
		string firstName,
		IReadOnlyDictionary<string, string> words,
		IReadOnlyList<(PayLineInput Input, bool IsDeduction)> typed,
		int? heldEntryMinute,
		bool isHeld)
	{
		ArgumentNullException.ThrowIfNull(read);
		ArgumentNullException.ThrowIfNull(words);
		ArgumentNullException.ThrowIfNull(typed);
		// A refused estimate returns before any row is built, so the caller shows only the
		// refusal.
		if (read.Refusal is not null)
			return [];
		var build = new List<WorkingRow>();
		foreach (var line in read.Lines)
			build.AddRange(Rows(PayLineFacts.Of(line)));
		foreach (var correction in read.Corrections)
		{
			var facts = PayLineFacts.Of(correction);
			// A correction whose source has a recorded changer carries that name and date, which
			// Describe then puts in the note.
			if (read.Changers.TryGetValue(correction.From, out var change))
				facts = facts with { ChangedBy = change.ByName, ChangedOn = change.On };
			build.Add(Row(facts));
		}

		// the days marked away from this person's pay, and the ones nobody marked at all, are said plain in the working
		foreach (var day in read.HeldDays)
		{
			var date = wording.ShortDate(day);
			// Only the first held day gets the entry time, and only when a minute was given; the
			// others read without a time.
			var text = heldEntryMinute is { } minute && day == read.HeldDays[0]
				? wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineHeld, ("date", date), ("time", wording.Time(minute)))
				: wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineHeldNoTime, ("date", date));
			// These keys are read by indexer, so a missing key in words throws instead of showing
			// a blank.
			build.Add(new WorkingRow(text, words["line_held_note"], string.Empty, WorkingRowKind.Muted, false));
		}

		// Days that carry a tick are dropped from the unmarked list before counting.
		var unmarked = read.UnmarkedDays.Where(day => !read.TickDays.Contains(day)).ToList();
		// Up to three unmarked days are listed one by one; from four on they collapse into one
		// counted line, for example 5 days give a single "5 days" row.
		if (unmarked.Count is > 0 and <= 3)
		{
			foreach (var day in unmarked)
				build.Add(new WorkingRow(
					wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineUnmarked, ("date", wording.ShortDate(day))),
					words["line_unmarked_note"], string.Empty, WorkingRowKind.Muted, false));
		}
		else if (unmarked.Count > 3)
			build.Add(new WorkingRow(
				wording.Plural(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineUnmarkedMany, unmarked.Count),
				words["line_unmarked_many_note"], string.Empty, WorkingRowKind.Muted, false));

		// The subtotal is shown only when the estimate has a start date, and it adds the
		// corrections to what was earned.
		if (read.From is { } from)
			build.Add(Row(
				isHeld ? words["line_earned_so_far"] : words["line_earned"],
				wording.Range(from, read.To),
				read.Earned + read.CorrectionsTotal,
				WorkingRowKind.Subtotal));

		if (read.Commission is { } commission)
			build.Add(Row(PayLineFacts.Of(commission)));

		// Typed lines are signed here by their flag; the amounts are expected unsigned.
		foreach (var (input, isDeduction) in typed)
			build.Add(Row(input.Label, string.Empty, isDeduction ? -input.Amount : input.Amount));

		// Only a positive balance owed from before gets a line; zero or negative shows nothing.
		if (read.Balances.Owed.ScaledUnits > 0)
			build.Add(Row(words["line_owed_before"], words["line_owed_before_note"], read.Balances.Owed));

		// Recovered advances, instalments and the final total need a settlement; without one the
		// working ends at the balance owed.
		if (settled is { } slip)
		{
			if (slip.Recovered.ScaledUnits > 0)
				build.Add(Deduction(
					words["line_advance_back"],
					AdvanceNote(read.AdvanceNotes),
					slip.Recovered));

			if (slip.Instalment.ScaledUnits > 0)
			{
				// several loans: the instalment reads where it came out, per loan, and what is left reads by name
				var note = slip.LoanShares.Count > 1
					? string.Join("; ", LoanShares(slip, read.Loans))
					: wording.Text(
						TalroVia.Presentation.Localisation.StaffPayStringKeys.LineInstalmentNote,
						("left", wording.Money(slip.After.Loan)));
				build.Add(Deduction(words["line_instalment"], note, slip.Instalment));
			}

			// a negative net is said in the note under what is owed to the person
			var shortfall = read.Net.IsNegative
				? wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineShortfall, ("first", firstName), ("amount", wording.Money(-read.Net)))
				: string.Empty;
			// The total row shows what is paid now, not the net; a negative net shows up only in
			// the note.
			build.Add(Row(wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineOwedTo, ("first", firstName)), shortfall, slip.PaidNow, WorkingRowKind.Total));
		}

		return build;
	}

	private (string Label, string Note) Describe(PayLineFacts f)
	{
		// A line without a kind is shown with its own label and note as given.
		if (f.Kind is not { } kind)
			return (f.Label, f.Note);

		var formattedDays = wording.Formatter.Number(f.Days, 1);
		// Plural forms use the absolute day count rounded up, so a negative 0.5 days picks the
		// form for 1.
		var wholeDays = (int)Math.Ceiling(Math.Abs(f.Days));
		var rate = wording.Rate(f.Rate);
		switch (kind)
		{
			case PayLineKind.Salary:
			{
				// The month is read from the period start when there is one, else from the line's
				// own start.
				var from = f.PeriodStart ?? f.From;
				var month = f.IsMonthly
					? wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineSalaryMonth, ("month", wording.Formatter.Calendar.Months[from.Month - 1]))
					: wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineSalaryWeek);
				// A zero count of working days in the period reads as a whole period, so a share
				// note never shows a zero denominator.
				var note = f.WorkingDays == f.PeriodWorkingDays || f.PeriodWorkingDays == 0
					? wording.Text(f.IsMonthly ? TalroVia.Presentation.Localisation.StaffPayStringKeys.LineSalaryWholeMonth : TalroVia.Presentation.Localisation.StaffPayStringKeys.LineSalaryWholeWeek)
					: wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineSalaryShare, ("working", wording.Formatter.Count(f.WorkingDays)), ("period", wording.Formatter.Count(f.PeriodWorkingDays)));
				return (month, note);
			}

			// This guarded case must stay above the plain absence case, or the unmarked-days
			// wording is never reached.
			case PayLineKind.AbsenceDeduction when f.NotMarkedDays > 0:
				// The days nobody marked stay unpaid here; the working says they were not marked, and what one day is worth.
				return (
					wording.Plural(
						StaffPayRoundTwoStringKeys.NotMarkedLine,
						(int)Math.Ceiling(f.NotMarkedDays),
						("count", wording.Formatter.Number(f.NotMarkedDays, 0))),
					wording.Text(
						StaffPayRoundTwoStringKeys.NotMarkedTakenNote,
						("rate", rate),
						("salary", f.Salary is { } salary ? wording.Plain(salary) : string.Empty),
						("divisor", wording.Formatter.Count(f.Divisor))));

			case PayLineKind.AbsenceDeduction:
				return (wording.Plural(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineAbsence, wholeDays, ("count", formattedDays)),
					wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineAbsenceNote, ("rate", rate), ("salary", f.Salary is { } absenceSalary ? wording.Plain(absenceSalary) : string.Empty), ("divisor", wording.Formatter.Count(f.Divisor))));

			// This guarded case must stay above the plain day-rate case for the same reason.
			case PayLineKind.DailyRate when f.NotMarkedDays > 0:
				// For a person paid by the day, the days nobody wrote a thing against are said as not marked, with the day rate.
				return (
					wording.Plural(
						StaffPayRoundTwoStringKeys.NotMarkedLine,
						(int)Math.Ceiling(f.NotMarkedDays),
						("count", wording.Formatter.Number(f.NotMarkedDays, 0))),
					wording.Text(StaffPayRoundTwoStringKeys.NotMarkedPaidNote, ("rate", rate)));

			case PayLineKind.DailyRate:
				return (wording.Plural(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineDaysPresent, wholeDays, ("count", formattedDays)), wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineDaysPresentNote, ("rate", rate)));

			case PayLineKind.Overtime:
				return (wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineOvertime, ("duration", wording.Duration(f.Minutes))),
					f.Multiplier > 0 ? wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineOvertimeMultiple, ("multiple", wording.Formatter.Number(f.Multiplier, 1)), ("rate", rate))
					: wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineOvertimeFixed, ("rate", rate)));

			case PayLineKind.HolidayWork:
				return (wording.Plural(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineHolidayWork, wholeDays, ("count", formattedDays)), wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineHolidayWorkNote, ("rate", rate)));

			// A half day is paid half the line's day rate, so the note gives that half.
			case PayLineKind.HalfDay:
				return (wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineHalfDays, ("days", formattedDays)), wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineHalfDaysNote, ("rate", wording.Rate(f.Rate / 2))));

			case PayLineKind.PaidLeave:
				return (wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LinePaidLeave, ("days", formattedDays)), wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LinePaidLeaveNote, ("rate", rate)));

			case PayLineKind.PaidWeekOff:
				return (wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LinePaidWeekOff, ("days", formattedDays)), wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LinePaidWeekOffNote));

			case PayLineKind.PaidHoliday:
				return (wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LinePaidHoliday, ("days", formattedDays)), wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LinePaidHolidayNote));

			case PayLineKind.PartTimeHours:
				return (wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineHours, ("duration", wording.Duration(f.Minutes))), wording.Plural(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineHoursNote, (int)Math.Ceiling(f.Days), ("count", wording.Formatter.Number(f.Days, 0)), ("rate", rate)));

			case PayLineKind.StatusHours:
				return (wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineHoursByStatus, ("duration", wording.Duration(f.Minutes))),
					wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineHoursByStatusNote, ("rate", rate)));

			case PayLineKind.Correction:
			{
				var head = wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineCorrection, ("date", wording.ShortDate(f.From)));
				// The changer's name and date appear only when both are present, with a non-empty
				// name.
				var note = f is { ChangedBy.Length: > 0, ChangedOn: { } changedOn }
					? wording.Text(StaffPayRoundTwoStringKeys.LineCorrectionBy, ("was", StatusWord(f.WasStatus)), ("name", f.ChangedBy), ("now", StatusWord(f.NowStatus)), ("date", wording.Range(changedOn, changedOn)))
					: wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineCorrectionNote, ("was", StatusWord(f.WasStatus)), ("now", StatusWord(f.NowStatus)));
				return (head, note);
			}

			case PayLineKind.Commission:
				return (wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineCommission), CommissionNote(f.Commission));

			// Every kind not listed above falls here and reads as the not-below-zero line.
			default:
				return (wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineNotBelowZero), wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineNotBelowZeroNote));
		}
	}

	/// <summary>What sold and came back, said in as many of its words as came to pass; empty when neither did.</summary>
	private string CommissionNote(CommissionWorking? working)
	{
		if (working is null)
			return string.Empty;

		var earned = working.EarnedCount == 0
			? string.Empty
			: wording.Plural(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineCommissionSales, working.EarnedCount, ("amount", wording.Money(working.Earned)));
		var reversed = working.ReversedCount == 0
			? string.Empty
			: wording.Plural(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineCommissionReturns, working.ReversedCount, ("amount", wording.Money(working.Reversed)));
		// When both sales and returns happened they are joined in one note; otherwise whichever
		// one exists is returned alone.
		return earned.Length > 0 && reversed.Length > 0
			? wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineCommissionNote, ("sales", earned), ("returns", reversed))
			: earned.Length > 0 ? earned : reversed;
	}

	// what a status reads as in the working when there is one, and "not marked" when there is none
	private string StatusWord(DayStatus? status) =>
		status is { } day ? wording.Text(TalroVia.Presentation.Localisation.StaffPaySharedStringKeys.StatusLabel(AttendanceStatuses.ChoiceOf(day))) : wording.Text(TalroVia.Presentation.Localisation.StaffPayStringKeys.LineCorrectionNotMarked);
}
