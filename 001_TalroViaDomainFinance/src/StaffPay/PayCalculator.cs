/*
 * Computes a person's itemised pay for a date range from per-day attendance facts, and separately
 * prices corrections to days that were already paid. Calculate drops inactive and unpaid days,
 * groups consecutive days that share a basis into runs, and hands each run by basis kind to
 * FixedSalary, DailyRate or HourlyRate. Those helpers all append to one shared list of pay lines,
 * and HourlyRate also fills the held-days list. Every amount passes through RoundOnce, which
 * rounds to one whole currency unit and keeps the adjustment beside it. A negative total is lifted
 * to zero by an offsetting line.
 */
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Finance.StaffPay;

/// <summary>Worked out entirely on paper: which days, which amounts, why.</summary>
[EditionFeature(Feature.PayAndEarnings)]
public static class PayCalculator
{
	/// <summary>Month slices, week slices and the daily and hour runs a period meets.</summary>
	public static PayCalculation Calculate(
		PersonPayProfile profile,
		PayRules rules,
		DateOnly from,
		DateOnly to,
		IReadOnlyList<DayFact> days,
		IReadOnlyList<PeriodShare>? earlierShares = null,
		bool includeNotMarkedDays = true)
	{
		ArgumentNullException.ThrowIfNull(profile);
		ArgumentNullException.ThrowIfNull(rules);
		ArgumentNullException.ThrowIfNull(days);
		PayCalculatorGuards.RequireConsistent(profile, rules);
		PayCalculatorGuards.RequireRange(from, to, days);

		// These accumulators are shared by all the runs below: each helper appends to lines, and
		// only HourlyRate writes to held.
		List<PayLine> lines = [];
		List<DateOnly> held = [];
		List<DateOnly> notMarked = [];
		List<DateOnly> tickDays = [];
		List<(PayBasis Basis, List<DayFact> Days)> runs = [];
		foreach (DayFact item in days)
		{
			if (!profile.IsActiveOn(item.Day))
			{
				continue;
			}

			PayBasis? basis = profile.BasisOn(item.Day);
			if (basis is null || !basis.IsPaid)
			{
				continue;
			}

			// A run only ever compares with the last run, and skipped days never start one. Days
			// 1–10 on basis A and 11–20 on basis B give two runs. Days on A with inactive days in
			// between stay one run.
			if (runs.Count > 0 && runs[^1].Basis.EffectiveFrom == basis.EffectiveFrom)
			{
				runs[^1].Days.Add(item);
			}
			else
			{
				runs.Add((basis, [item]));
			}
		}

		// Not-marked days are recorded for every run before pricing, whatever includeNotMarkedDays
		// says.
		foreach ((PayBasis basis, List<DayFact> run) in runs)
		{
			foreach (DayFact item in run)
			{
				if (item.IsNotMarked)
				{
					notMarked.Add(item.Day);

					// An hourly rate pays the overrun by the hour: naming it on the tick line as well
					// would be the same money saying itself twice.
					if (basis.Kind != PayBasisKind.Hour)
					{
						tickDays.Add(item.Day);
					}
				}
			}

			// Month and Week share one path. A kind outside these four adds no lines for its run.
			switch (basis.Kind)
			{
				case PayBasisKind.Month:
					FixedSalary(profile, rules, basis, run, earlierShares, lines, includeNotMarkedDays);
					break;
				case PayBasisKind.Week:
					FixedSalary(profile, rules, basis, run, earlierShares, lines, includeNotMarkedDays);
					break;
				case PayBasisKind.Day:
					DailyRate(profile, rules, basis, run, lines, includeNotMarkedDays);
					break;
				case PayBasisKind.Hour:
					HourlyRate(profile, rules, basis, run, lines, held);
					break;
			}
		}

		// The running total closes on no lower than nothing.
		Money total = SumOf(lines, rules.Currency);
		if (total.IsNegative)
		{
			// The offset line carries the negated total, so the lines still add up to the reported
			// zero. A total of -250 adds a +250 line.
			lines.Add(new PayLine(PayLineKind.NotBelowZero, from, to, -total, Money.Zero(rules.Currency)));
			total = Money.Zero(rules.Currency);
		}

		return new PayCalculation(lines, held, notMarked, total) { TickDays = tickDays, IncludedNotMarkedDays = includeNotMarkedDays };
	}

	/// <summary>What a not-marked day worked into, read from the day it was filled on.</summary>
	public static bool NotMarkedWasPaid(PersonPayProfile profile, DayFact paidDay)
	{
		ArgumentNullException.ThrowIfNull(profile);
		ArgumentNullException.ThrowIfNull(paidDay);

		// An explicit NotMarkedPaid on the paid fact wins. Otherwise the answer is true unless
		// that day's basis is Day, and a missing basis also yields true.
		return paidDay.NotMarkedPaid ?? profile.BasisOn(paidDay.Day)?.Kind != PayBasisKind.Day;
	}

	/// <summary>Days corrected after month settlement: one line each month, the difference.</summary>
	public static IReadOnlyList<PayLine> Corrections(
		PersonPayProfile profile,
		PayRules rules,
		IReadOnlyList<DayFact> days)
	{
		ArgumentNullException.ThrowIfNull(profile);
		ArgumentNullException.ThrowIfNull(rules);
		ArgumentNullException.ThrowIfNull(days);
		PayCalculatorGuards.RequireConsistent(profile, rules);

		List<PayLine> lines = [];
		// Only days that carry the fact they were paid as can be corrected. Date order keeps the
		// lines chronological.
		foreach (DayFact fact in days.Where(d => d.AsPaid is not null).OrderBy(d => d.Day))
		{
			DayFact paid = fact.AsPaid!;
			PayBasis? basis = profile.BasisOn(fact.Day);
			if (!profile.IsActiveOn(fact.Day) || basis is null || !basis.IsPaid)
			{
				continue;
			}

			decimal rate;
			decimal credit = 0m;
			decimal exact;
			int divisor = 0;
			MonthDivisor? split = null;
			int minutes = 0;
			// Both credits below use this one flag, taken from the paid version, so a not-marked
			// day is counted the same way on both sides of the difference.
			bool wasNotMarkedPaid = NotMarkedWasPaid(profile, paid);
			switch (basis.Kind)
			{
				case PayBasisKind.Month:
					(divisor, split) = DivisorFor(profile, rules, basis, fact.Day);
					rate = basis.Amount.ToDecimal() / divisor;
					// With salary 30000 and divisor 30, a day paid as Absent and now Present gives
					// credit 1 - 0 = 1 and exact 1000.
					credit = FixedCredit(fact, wasNotMarkedPaid) - FixedCredit(paid, wasNotMarkedPaid);
					exact = basis.Amount.ToDecimal() * credit / divisor;
					break;
				case PayBasisKind.Week:
					(divisor, split) = DivisorFor(profile, rules, basis, fact.Day);
					rate = basis.Amount.ToDecimal() / divisor;
					credit = FixedCredit(fact, wasNotMarkedPaid) - FixedCredit(paid, wasNotMarkedPaid);
					exact = basis.Amount.ToDecimal() * credit / divisor;
					break;
				case PayBasisKind.Day:
					rate = basis.Amount.ToDecimal();
					// A Present holiday under OneExtraDay is now worth 2 credits. If it was paid
					// as Absent (0), the difference of 2 at rate 800 gives 1600.
					credit = DailyCredit(profile, rules, fact, wasNotMarkedPaid) - DailyCredit(profile, rules, paid, wasNotMarkedPaid);
					exact = rate * credit;
					break;
				default:
					rate = basis.Amount.ToDecimal();
					int standardMinutes = profile.StandardMinutesIn(rules);
					// Held cards count as zero minutes on either side. At rate 120, going from
					// held to 240 minutes gives 480.
					minutes = HourlyMinutes(profile, standardMinutes, fact) - HourlyMinutes(profile, standardMinutes, paid);
					exact = rate * minutes / 60m;
					break;
			}

			// Only one of the two counters moves for a given kind, so both being zero means
			// nothing changed and no line is written.
			if (credit == 0m && minutes == 0)
			{
				continue;
			}

			(Money money, Money adjustment) = RoundOnce(exact, rules.Currency);
			lines.Add(new PayLine(PayLineKind.Correction, fact.Day, fact.Day, money, adjustment)
			{
				Days = credit,
				Minutes = minutes,
				Rate = rate,
				Divisor = divisor,
				Split = split,
				Salary = basis.IsFixedSalary ? basis.Amount : null,
				WasStatus = paid.Status,
				NowStatus = fact.Status
			});
		}

		return lines;
	}

	/// <summary>
	/// Splits the run into calendar weeks or months and writes one salary line per period, plus a
	/// separate not-marked deduction when needed. It then writes absence, overtime and holiday-work
	/// lines from buckets gathered across all periods, after every salary line.
	/// </summary>
	private static void FixedSalary(
		PersonPayProfile profile,
		PayRules rules,
		PayBasis basis,
		List<DayFact> run,
		IReadOnlyList<PeriodShare>? earlierShares,
		List<PayLine> lines,
		bool includeNotMarkedDays)
	{
		decimal salary = basis.Amount.ToDecimal();
		int standardMinutes = profile.StandardMinutesIn(rules);
		bool weeklyBasis = basis.Kind == PayBasisKind.Week;

		// Absence and overtime lines belong to the period they are met in.
		List<(DateOnly Start, List<DayFact> Days)> perPeriod = [];
		foreach (DayFact item in run)
		{
			// Consecutive days with the same period start share a group. This relies on the run
			// being in date order.
			DateOnly start = weeklyBasis
				? PayCalendar.WeekStart(item.Day, rules.WeekStartsOn)
				: PayCalendar.MonthStart(item.Day);
			if (perPeriod.Count > 0 && perPeriod[^1].Start == start)
			{
				perPeriod[^1].Days.Add(item);
			}
			else
			{
				perPeriod.Add((start, [item]));
			}
		}

		List<PayBucket> absenceBuckets = [];
		List<PayLine> otherAbsences = [];
		List<PayBucket> overtimeBuckets = [];
		List<PayBucket> holidayWorkBuckets = [];
		foreach ((DateOnly start, List<DayFact> periodDays) in perPeriod)
		{
			DateOnly end = weeklyBasis ? start.AddDays(6) : PayCalendar.MonthEnd(start);
			(int divisor, MonthDivisor? split) = DivisorFor(profile, rules, basis, start);
			int periodWorking = 0;
			int tally = 0;
			bool whole = true;
			DateOnly? lastActiveWorkingDay = null;
			// Every calendar day of the period is walked, not just the run's days. periodWorking
			// counts all non-weekly-off days. tally counts only active ones. whole turns false
			// when any active day sits on another basis.
			for (DateOnly day = start; day <= end; day = day.AddDays(1))
			{
				bool working = !profile.IsWeeklyOff(day);
				if (working)
				{
					periodWorking++;
				}

				if (!profile.IsActiveOn(day))
				{
					continue;
				}

				PayBasis? dayBasis = profile.BasisOn(day);
				if (dayBasis?.EffectiveFrom != basis.EffectiveFrom)
				{
					whole = false;
				}

				if (working)
				{
					tally++;
					lastActiveWorkingDay = day;
				}
			}

			int worked = periodDays.Count(f => !profile.IsWeeklyOff(f.Day));
			Money? earlier = EarlierFor(earlierShares, start, rules.Currency);
			// Completion needs the whole period on this basis, earlier shares for this period
			// start, and the period's last active working day inside this run. Salary 31000, tally
			// 26 of 26 and earlier 15000 gives 16000. Without completion, 13 worked days of 26
			// give 15500.
			bool completion = whole
				&& earlier is not null
				&& lastActiveWorkingDay is not null
				&& periodDays.Any(f => f.Day == lastActiveWorkingDay.Value);

			// Not Marked working days leave the whole before a tally is taken; holidays after.
			List<DayFact> notMarkedDays = periodDays.Where(f => f.IsNotMarked).ToList();
			(Money notMarkedAmount, Money notMarkedAdjustment) = notMarkedDays.Count == 0
				? (Money.Zero(rules.Currency), Money.Zero(rules.Currency))
				: RoundOnce(-(salary * notMarkedDays.Count / divisor), rules.Currency);
			// Not-marked days stay in worked, so the salary line pays for them. When they are
			// included, the not-marked fields only describe that share.
			if (periodWorking > 0 && (completion || worked > 0))
			{
				(Money money, Money adjustment) = RoundOnce(
					completion
						? salary * tally / periodWorking - earlier!.Value.ToDecimal()
						: salary * worked / periodWorking,
					rules.Currency);
				bool includesNotMarkedDays = includeNotMarkedDays && notMarkedDays.Count > 0;
				lines.Add(new PayLine(PayLineKind.Salary, periodDays[0].Day, periodDays[^1].Day, money, adjustment)
				{
					WorkingDays = completion ? tally : worked,
					PeriodWorkingDays = periodWorking,
					PeriodStart = start,
					Salary = basis.Amount,
					Divisor = divisor,
					Split = split,
					EarlierShares = completion ? earlier : null,
					IsCompletion = completion,
					NotMarkedDays = includesNotMarkedDays ? notMarkedDays.Count : 0m,
					NotMarkedValue = includesNotMarkedDays ? -notMarkedAmount : null,
					Rate = includesNotMarkedDays ? salary / divisor : 0m
				});
			}

			// When not-marked days are excluded, they are taken back here at salary over divisor.
			// Salary 30000, divisor 30 and 2 such days give -2000.
			if (!includeNotMarkedDays && notMarkedDays.Count > 0)
			{
				otherAbsences.Add(new PayLine(
					PayLineKind.Absence,
					notMarkedDays[0].Day,
					notMarkedDays[^1].Day,
					notMarkedAmount,
					notMarkedAdjustment)
				{
					Days = notMarkedDays.Count,
					Salary = basis.Amount,
					Rate = salary / divisor,
					Divisor = divisor,
					Split = split,
					NotMarkedDays = notMarkedDays.Count,
					NotMarkedValue = -notMarkedAmount
				});
			}

			foreach (DayFact day in periodDays)
			{
				// Absent counts a whole day and HalfDay half. Every other status adds nothing to
				// the absence buckets.
				decimal credit = day.Status switch
				{
					DayStatus.Absent => 1m,
					DayStatus.HalfDay => 0.5m,
					_ => 0m
				};
				if (credit > 0m)
				{
					PayBucket.Add(absenceBuckets, divisor, split, day.Day, credit, 0);
				}

				// Overtime is only the minutes past standard on a Present day with recorded
				// minutes: 540 against 480 adds 60. Nothing is bucketed unless the profile has a
				// multiplier or a fixed hourly amount.
				if (day.Status == DayStatus.Present && day.Minutes is { } minutes && minutes > standardMinutes)
				{
					if (profile.OvertimeMultiplier is not null || profile.OvertimeAmountPerHour is not null)
					{
						PayBucket.Add(overtimeBuckets, divisor, split, day.Day, 0m, minutes - standardMinutes);
					}
				}

				// A holiday or a week-off worked is paid once on the card, whatever the rate is:
				// the multiplier, where there is one, is about overtime and nothing else.
				if (rules.HolidayWork == HolidayWorkPay.OneExtraDay && (day.IsWeekOff || day.IsHoliday))
				{
					// A worked off-day earns one extra day, or half a day for a half day.
					decimal extra = day.Status switch
					{
						DayStatus.Present => 1m,
						DayStatus.HalfDay => 0.5m,
						_ => 0m
					};
					if (extra > 0m)
					{
						PayBucket.Add(holidayWorkBuckets, divisor, split, day.Day, extra, 0);
					}
				}
			}
		}

		foreach (PayBucket bucket in absenceBuckets)
		{
			(Money money, Money adjustment) = RoundOnce(-(salary * bucket.Days / bucket.Divisor), rules.Currency);
			lines.Add(new PayLine(PayLineKind.Absence, bucket.From, bucket.To, money, adjustment)
			{
				Days = bucket.Days,
				Salary = basis.Amount,
				Rate = salary / bucket.Divisor,
				Divisor = bucket.Divisor,
				Split = bucket.Split
			});
		}

		// Not-marked deductions come after the bucketed absences.
		lines.AddRange(otherAbsences);
		foreach (PayBucket bucket in overtimeBuckets)
		{
			// The hour rate spreads one divisor day over the standard minutes. 30000 over 30 days
			// at 480 minutes is 125 an hour, so 60 minutes at multiplier 2 pay 250. A fixed hourly
			// amount replaces this formula entirely.
			decimal hourRate = salary * 60m / (bucket.Divisor * standardMinutes);
			decimal multiplier = profile.OvertimeMultiplier ?? 0m;
			decimal rate = profile.OvertimeAmountPerHour?.ToDecimal() ?? hourRate;
			(Money money, Money adjustment) = RoundOnce(
				profile.OvertimeAmountPerHour is { } fixedAmount
					? fixedAmount.ToDecimal() * bucket.Minutes / 60m
					: salary * bucket.Minutes * multiplier / (bucket.Divisor * standardMinutes),
				rules.Currency);
			lines.Add(new PayLine(PayLineKind.Overtime, bucket.From, bucket.To, money, adjustment)
			{
				Minutes = bucket.Minutes,
				Salary = basis.Amount,
				Rate = rate,
				Divisor = bucket.Divisor,
				Split = bucket.Split,
				Multiplier = profile.OvertimeAmountPerHour is null ? multiplier : 0m
			});
		}

		foreach (PayBucket bucket in holidayWorkBuckets)
		{
			(Money money, Money adjustment) = RoundOnce(salary * bucket.Days / bucket.Divisor, rules.Currency);
			lines.Add(new PayLine(PayLineKind.HolidayWork, bucket.From, bucket.To, money, adjustment)
			{
				Days = bucket.Days,
				Salary = basis.Amount,
				Rate = salary / bucket.Divisor,
				Divisor = bucket.Divisor,
				Split = bucket.Split
			});
		}
	}

	/// <summary>
	/// Counts the run's days per class and writes at most one line per class, each dated from the
	/// run's first day to its last. Included not-marked days skip classification and get their own
	/// DaysPresent line at full rate.
	/// </summary>
	private static void DailyRate(
		PersonPayProfile profile,
		PayRules rules,
		PayBasis basis,
		List<DayFact> run,
		List<PayLine> lines,
		bool includeNotMarkedDays)
	{
		decimal rate = basis.Amount.ToDecimal();
		decimal present = 0, half = 0, leave = 0, weekOff = 0, holiday = 0, holidayWork = 0, notMarked = 0;
		DateOnly from = run[0].Day;
		DateOnly to = run[^1].Day;
		foreach (DayFact fact in run)
		{
			// With includeNotMarkedDays off, a not-marked day falls through to ClassifyDaily and
			// is priced by its status like any other day.
			if (includeNotMarkedDays && fact.IsNotMarked)
			{
				notMarked += 1m;
				continue;
			}

			(DailyClass kind, decimal extra) = ClassifyDaily(profile, rules, fact);
			switch (kind)
			{
				case DailyClass.Present: present += 1; break;
				case DailyClass.Half: half += 1; break;
				case DailyClass.Leave: leave += 1; break;
				case DailyClass.WeekOff: weekOff += 1; break;
				case DailyClass.Holiday: holiday += 1; break;
			}

			holidayWork += extra;
		}

		AddDaily(lines, PayLineKind.DaysPresent, from, to, present, rate, present, rules.Currency);
		if (notMarked > 0)
		{
			(Money money, Money adjustment) = RoundOnce(rate * notMarked, rules.Currency);
			lines.Add(new PayLine(PayLineKind.DaysPresent, from, to, money, adjustment)
			{
				Days = notMarked,
				Rate = rate,
				NotMarkedDays = notMarked,
				NotMarkedValue = money
			});
		}

		// Days shows the count, but only half of it is paid: 3 half days at 800 pay 1200.
		AddDaily(lines, PayLineKind.HalfDays, from, to, half, rate, half / 2, rules.Currency);
		AddDaily(lines, PayLineKind.PaidLeave, from, to, leave, rate, leave, rules.Currency);
		AddDaily(lines, PayLineKind.PaidWeekOff, from, to, weekOff, rate, weekOff, rules.Currency);
		AddDaily(lines, PayLineKind.PaidHoliday, from, to, holiday, rate, holiday, rules.Currency);
		AddDaily(lines, PayLineKind.HolidayWork, from, to, holidayWork, rate, holidayWork, rules.Currency);
	}

	private static void AddDaily(
		List<PayLine> lines,
		PayLineKind kind,
		DateOnly from,
		DateOnly to,
		decimal days,
		decimal rate,
		decimal payableDays,
		Currency currency)
	{
		// A class with no days writes no line.
		if (days == 0m)
		{
			return;
		}

		(Money money, Money adjustment) = RoundOnce(rate * payableDays, currency);
		lines.Add(new PayLine(kind, from, to, money, adjustment) { Days = days, Rate = rate });
	}

	/// <summary>
	/// Sums minutes per class and writes one line per class. Cards missing an exit go to the shared
	/// held list and earn nothing.
	/// </summary>
	private static void HourlyRate(
		PersonPayProfile profile,
		PayRules rules,
		PayBasis basis,
		List<DayFact> run,
		List<PayLine> lines,
		List<DateOnly> held)
	{
		decimal rate = basis.Amount.ToDecimal();
		int standardMinutes = profile.StandardMinutesIn(rules);
		DateOnly from = run[0].Day;
		DateOnly to = run[^1].Day;
		int worked = 0, byStatus = 0, leave = 0, weekOff = 0, holiday = 0;
		decimal workedDays = 0, byStatusDays = 0, leaveDays = 0, weekOffDays = 0, holidayDays = 0;
		foreach (DayFact fact in run)
		{
			(HourlyClass kind, int minutes) = ClassifyHourly(profile, standardMinutes, fact);
			switch (kind)
			{
				case HourlyClass.Held:
					held.Add(fact.Day);
					break;
				case HourlyClass.Worked:
					worked += minutes;
					workedDays += 1;
					break;
				case HourlyClass.ByStatus:
					byStatus += minutes;
					// A half day entered without minutes counts as half a day in the day tally but
					// gets half the standard minutes.
					byStatusDays += fact.Status == DayStatus.HalfDay ? 0.5m : 1m;
					break;
				case HourlyClass.Leave:
					leave += minutes;
					leaveDays += 1;
					break;
				case HourlyClass.WeekOff:
					weekOff += minutes;
					weekOffDays += 1;
					break;
				case HourlyClass.Holiday:
					holiday += minutes;
					holidayDays += 1;
					break;
			}
		}

		AddHourly(lines, PayLineKind.HoursWorked, from, to, worked, workedDays, rate, rules.Currency);
		AddHourly(lines, PayLineKind.HoursByStatus, from, to, byStatus, byStatusDays, rate, rules.Currency);
		AddHourly(lines, PayLineKind.PaidLeave, from, to, leave, leaveDays, rate, rules.Currency);
		AddHourly(lines, PayLineKind.PaidWeekOff, from, to, weekOff, weekOffDays, rate, rules.Currency);
		AddHourly(lines, PayLineKind.PaidHoliday, from, to, holiday, holidayDays, rate, rules.Currency);
	}

	private static void AddHourly(
		List<PayLine> lines,
		PayLineKind kind,
		DateOnly from,
		DateOnly to,
		int minutes,
		decimal days,
		decimal rate,
		Currency currency)
	{
		// A line is skipped only when both minutes and days are zero. A worked day logged with 0
		// minutes still writes a zero-amount line.
		if (minutes == 0 && days == 0m)
		{
			return;
		}

		(Money money, Money adjustment) = RoundOnce(rate * minutes / 60m, currency);
		lines.Add(new PayLine(kind, from, to, money, adjustment) { Minutes = minutes, Days = days, Rate = rate });
	}

	// Week-off and holiday days pay only where the card says so.
	private static (DailyClass Kind, decimal Extra) ClassifyDaily(PersonPayProfile profile, PayRules rules, DayFact fact)
	{
		bool offDay = fact.IsWeekOff || fact.IsHoliday;
		// The extra day needs the OneExtraDay rule, a profile that pays week-offs and holidays,
		// and an off day. The status arms come before the off-day arms, so a filled-in status wins
		// over the week-off or holiday flag.
		decimal extra = rules.HolidayWork == HolidayWorkPay.OneExtraDay && profile.PaysWeekOffsAndHolidays && offDay ? 1m : 0m;
		return fact.Status switch
		{
			DayStatus.Present => (DailyClass.Present, extra),
			DayStatus.HalfDay => (DailyClass.Half, extra / 2),
			DayStatus.PaidLeave => (DailyClass.Leave, 0m),
			DayStatus.Absent => (DailyClass.None, 0m),
			_ when fact.IsWeekOff => (profile.PaysWeekOffsAndHolidays ? DailyClass.WeekOff : DailyClass.None, 0m),
			_ when fact.IsHoliday => (profile.PaysWeekOffsAndHolidays ? DailyClass.Holiday : DailyClass.None, 0m),
			_ => (DailyClass.None, 0m)
		};
	}

	private static (HourlyClass Kind, int Minutes) ClassifyHourly(PersonPayProfile profile, int standard, DayFact fact)
	{
		switch (fact.Status)
		{
			case DayStatus.Present:
			case DayStatus.HalfDay:
				// An incomplete card is held even when a status was filled in by hand: the card is
				// what pays by the hour.
				if (fact.ExitMissing)
				{
					return (HourlyClass.Held, 0);
				}

				// Recorded minutes are used as they are. Otherwise the standard is used, halved
				// with integer division for a half day: 525 becomes 262.
				return fact.Minutes is { } minutes
					? (HourlyClass.Worked, minutes)
					: (HourlyClass.ByStatus, fact.Status == DayStatus.HalfDay ? standard / 2 : standard);
			case DayStatus.PaidLeave:
				return (HourlyClass.Leave, standard);
			case DayStatus.Absent:
				return (HourlyClass.None, 0);
		}

		// Statuses other than the four above fall through to the off-day checks.
		return fact.IsWeekOff
			? (profile.PaysWeekOffsAndHolidays ? (HourlyClass.WeekOff, standard) : (HourlyClass.None, 0))
			: fact.IsHoliday
				? (profile.PaysWeekOffsAndHolidays ? (HourlyClass.Holiday, standard) : (HourlyClass.None, 0))
				: (HourlyClass.None, 0);
	}

	private static decimal FixedCredit(DayFact fact, bool includeNotMarked)
	{
		if (!includeNotMarked && fact.IsNotMarked)
		{
			return 0m;
		}

		// Any status besides HalfDay and Absent earns a full day, off days included. That matches
		// the salary line paying the whole period.
		return fact.Status switch
		{
			DayStatus.HalfDay => 0.5m,
			DayStatus.Absent => 0m,
			_ => 1m
		};
	}

	private static decimal DailyCredit(PersonPayProfile profile, PayRules rules, DayFact fact, bool includeNotMarked)
	{
		if (includeNotMarked && fact.IsNotMarked)
		{
			return 1m;
		}

		(DailyClass kind, decimal extra) = ClassifyDaily(profile, rules, fact);
		decimal credit = kind switch
		{
			DailyClass.Present or DailyClass.Leave or DailyClass.WeekOff or DailyClass.Holiday => 1m,
			DailyClass.Half => 0.5m,
			_ => 0m
		};
		// The extra day stacks on the base credit, so a Present holiday under OneExtraDay is worth
		// 2.
		return credit + extra;
	}

	private static int HourlyMinutes(PersonPayProfile profile, int standard, DayFact fact)
	{
		(HourlyClass kind, int minutes) = ClassifyHourly(profile, standard, fact);
		// A held card counts as zero minutes, matching HourlyRate, which pays nothing for it.
		return kind == HourlyClass.Held ? 0 : minutes;
	}

	// The month's days, or the weekdays the card works, as the divisor the pay works by.
	private static (int Divisor, MonthDivisor? Split) DivisorFor(
		PersonPayProfile profile,
		PayRules rules,
		PayBasis basis,
		DateOnly day)
	{
		if (basis.Kind == PayBasisKind.Month)
		{
			// The month divisor comes from the rules and the calendar month. The split object
			// travels onto the lines along with the number.
			MonthDivisor split = MonthDivisor.For(rules, day.Year, day.Month);
			return (split.Value, split);
		}

		// Distinct stops a repeated off-day from shrinking the divisor. Sunday alone as the off
		// day gives 6.
		return (7 - profile.WeeklyOffDays.Distinct().Count(), null);
	}

	private static Money? EarlierFor(IReadOnlyList<PeriodShare>? earlierShares, DateOnly start, Currency currency)
	{
		// With no list, or with no share for this start, the result is null and completion is off.
		// Several shares for one start are added together.
		if (earlierShares is null)
		{
			return null;
		}

		Money? result = null;
		foreach (PeriodShare share in earlierShares)
		{
			if (share.PeriodStart == start)
			{
				result = (result ?? Money.Zero(currency)) + share.Amount;
			}
		}

		return result;
	}

	private static Money SumOf(List<PayLine> lines, Currency currency)
	{
		// The sum starts at zero in the rules' currency, so an empty list totals zero.
		Money total = Money.Zero(currency);
		foreach (PayLine line in lines)
		{
			total += line.Amount;
		}

		return total;
	}

	private static (Money Rounded, Money Adjustment) RoundOnce(decimal exact, Currency currency)
	{
		// The exact decimal becomes money by multiplying one whole unit. It is then rounded with a
		// step of one unit, and both the rounded value and its adjustment go back to the caller.
		Money gross = Money.FromDecimal(1m, currency).Multiply(exact);
		RoundOffPolicy policy = RoundOffPolicy.Create(RoundOffStep.One, Money.FromDecimal(1m, currency));
		RoundOffResult result = gross.ApplyDocumentRoundOff(policy);
		return result.Applied
			? (result.Rounded, result.Adjustment)
			: throw new InvalidOperationException("A pay line was not rounded to the rupee.");
	}

	private enum DailyClass
	{
		/// <summary>
		/// None is the class that pays nothing. It covers absent days and off days the profile does
		/// not pay.
		/// </summary>
		None,
		Present,
		Half,
		Leave,
		WeekOff,
		Holiday
	}

	private enum HourlyClass
	{
		None,
		Worked,
		ByStatus,
		Leave,
		WeekOff,
		Holiday,
		/// <summary>
		/// Held marks a card without an exit. It pays nothing and is reported separately.
		/// </summary>
		Held
	}
}
