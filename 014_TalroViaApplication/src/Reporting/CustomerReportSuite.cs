using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Reporting;

/// <summary>
/// One document still owed, in the only shape the customer ageing fold cares
/// about: how much is left of it, when it was due (if at all) and when it was
/// **posted**.
///
/// <para>The posting time is in there for one reason. Credits are spent
/// **oldest first**, and two debts that fell due on the same day are still two
/// debts: the older **posting** absorbs the credit first.</para>
/// </summary>
[EditionFeature(Feature.Reporting)]
public readonly record struct AgeingDebt(
    Guid DocumentUid,
    DateOnly? DueDate,
    Money Amount,
    DateTimeOffset PostedAtUtc);

/// <summary>
/// **Accounts receivable ageing** — who owes us what, and for how long.
///
/// <para>The fold only reasons about days **past** the due date, and banks
/// anything without a due date as **undated**. The bands themselves come from
/// the same slotting the payables ageing uses.</para>
/// </summary>
[EditionFeature(Feature.Reporting)]
public static class CustomerReportSuite
{
    /// <summary>
    /// Whole days a bill sits past its due date. **Zero on the day it is due**:
    /// the due day is the last day a bill is *current*, not the first one that
    /// is late.
    /// </summary>
    /// <remarks>
    /// 0 as well for a bill that is not yet due.
    /// </remarks>
    public static int DaysPastDue(DateOnly dueDate, DateOnly asAt)
    {
        int days = asAt.DayNumber - dueDate.DayNumber;

        return (days <= 0) ? 0 : days;
    }

    /// <summary>
    /// The index of the band a debt is put down in.
    /// </summary>
    /// <param name="boundaries">
    /// The band edges, in days.
    /// </param>
    public static int BucketOf(DateOnly dueDate, DateOnly asAt, IReadOnlyList<int> boundaries)
    {
        ArgumentNullException.ThrowIfNull(boundaries);

        return PayablesAgeing.SlotOf(DaysPastDue(dueDate, asAt), boundaries);
    }

    /// <summary>
    /// The whole ageing figure of one ledger, by **document**.
    ///
    /// <para>Credits are spent against the debts **oldest posting first**, so
    /// what remains is what would still have to be paid. What is left of each
    /// debt sits in exactly one place: the band for the days it is past due,
    /// or **undated** if it has no due date.</para>
    /// </summary>
    public static AgeingProfile Age(
        IReadOnlyList<AgeingDebt> debts,
        Money credits,
        IReadOnlyList<int> boundaries,
        DateOnly asAt,
        Currency currency)
    {
        ArgumentNullException.ThrowIfNull(debts);
        ArgumentNullException.ThrowIfNull(boundaries);

        Money total = Money.Zero(currency);
        // A zero or negative credit is treated as no credit at all, so it can never add to a debt;
        // starting from the zero of this currency keeps every later sum in one currency.
        Money outstanding = (credits.ScaledUnits > 0) ? credits : total;
        Money undated = total;
        Money pastDue = total;
        // Only dated remainders go in here: undated ones never reach the bands, so the bands plus
        // Undated add up to Total.
        List<(int DaysPastDue, Money Outstanding)> open = new(debts.Count);

        int oldestAny = 0;

        DateOnly? oldestPayablesMatching = default;

        // The debts come in no particular order; **oldest posting first** is
        // the only order in which the credits can be read as "the invoices
        // that would still have to be paid", so it is taken here, once, rather
        // than trusted to the caller. Ties on the posting time fall back to
        // the UID, so the order is total.
        foreach (AgeingDebt debt in debts.Where(each => each.Amount.ScaledUnits > 0).OrderBy(each => each.PostedAtUtc).ThenBy(each => each.DocumentUid))
        {
            // Credit is taken whole from each debt in turn until it runs out. For example, credit
            // 150 against postings of 100 then 80 leaves 0 of the first and 30 of the second.
            Money remainder = debt.Amount;

            if (outstanding.ScaledUnits > 0)
            {
                Money absorbed = (outstanding < remainder) ? outstanding : remainder;

                remainder -= absorbed;
                outstanding -= absorbed;
            }

            // A debt the credit has fully covered leaves nothing behind and is counted nowhere,
            // not even in Total.
            if (remainder.ScaledUnits <= 0)
            {
                continue;
            }

            // Total is the remainder after credit, so whatever credit is left over once every debt
            // is covered is simply dropped, never shown as a negative balance.
            total += remainder;

            if (debt.DueDate is not { } dueDate)
            {
                // No due date, so no band: it is kept apart as undated.
                undated += remainder;

                continue;
            }

            // A debt due today or later gives 0 here, so it lands in the first band but is not
            // counted in PastDue.
            int days = DaysPastDue(dueDate, asAt);

            open.Add((days, remainder));

            if (days > 0)
            {
                pastDue += remainder;

                // Strictly greater: with two debts equally far past due, the one met first in
                // posting order keeps its due date.
                if (days > oldestAny)
                {
                    oldestAny = days;
                    oldestPayablesMatching = dueDate;
                }
            }
        }

        // The bands get the dated remainders only, each with its days past due, and are fed in
        // posting order.
        IReadOnlyList<AgeingBucket> buckets = PayablesAgeing.Fold(open, boundaries, currency);

        return new(total, buckets, undated, pastDue, oldestAny, oldestPayablesMatching);
    }
}

/// <summary>
/// A customer's book bucketed by the days each debt is past its due date,
/// per document.
///
/// <para>Every debt's remainder is credit-matched first and then placed in
/// exactly one place — the band for the days it has fallen past, or
/// **undated** if it has no due date.</para>
/// </summary>
[EditionFeature(Feature.Reporting)]
public readonly record struct AgeingProfile
{
    /// <param name="Total">The whole of what the customer still owes.</param>
    /// <param name="Buckets">
    /// One per configured slot, as `PayablesAgeing.Fold` produced them.
    /// </param>
    /// <param name="Undated">What has no due date.</param>
    /// <param name="PastDue">What sits past the due date, in any band.</param>
    /// <param name="OldestDaysPastDue">
    /// Whole days (zero if nothing is past due at all).
    /// </param>
    /// <param name="OldestPastDueDate">
    /// The due date of the oldest past-due debt, or null if nothing is past due.
    /// </param>
    public AgeingProfile(
        Money Total,
        IReadOnlyList<AgeingBucket> Buckets,
        Money Undated,
        Money PastDue,
        int OldestDaysPastDue,
        DateOnly? OldestPastDueDate)
    {
        this.Total = Total;
        this.Buckets = Buckets;
        this.Undated = Undated;
        this.PastDue = PastDue;
        this.OldestDaysPastDue = OldestDaysPastDue;
        this.OldestPastDueDate = OldestPastDueDate;
    }

    public Money Total { get; init; }

    /// <summary>
    /// One per configured slot, as `PayablesAgeing.Fold` produced them.
    /// </summary>
    public IReadOnlyList<AgeingBucket> Buckets { get; init; }

    /// <summary>
    /// The buckets, or an empty list when there are none.
    /// </summary>
    public IReadOnlyList<AgeingBucket> Bands => Buckets ?? Array.Empty<AgeingBucket>();

    /// <summary>What has no due date.</summary>
    public Money Undated { get; init; }

    /// <summary>What sits past the due date, in any band.</summary>
    public Money PastDue { get; init; }

    /// <summary>
    /// Whole days (zero if nothing is past due at all).
    /// </summary>
    public int OldestDaysPastDue { get; init; }

    /// <summary>
    /// The due date of the oldest past-due debt, or null if nothing is past due.
    /// </summary>
    public DateOnly? OldestPastDueDate { get; init; }

    /// <summary>
    /// Written by hand so that the bands are compared item by item through Bands; a null list and
    /// an empty one count as equal.
    /// </summary>
    public bool Equals(AgeingProfile other) =>
        Total == other.Total &&
        Undated == other.Undated &&
        PastDue == other.PastDue &&
        OldestDaysPastDue == other.OldestDaysPastDue &&
        OldestPastDueDate == other.OldestPastDueDate &&
        Bands.SequenceEqual(other.Bands);

    /// <summary>
    /// Only the band count is hashed, not the band contents, which is enough for profiles that are
    /// equal under Equals to hash alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Total, Undated, PastDue, OldestDaysPastDue, OldestPastDueDate, Bands.Count);

    /// <summary>Nothing is open anywhere, so nothing is waiting for payment.</summary>
    public bool OwesNothing => Total.ScaledUnits == 0;

    /// <summary>
    /// The total of the band at the given position.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// The index is outside the bands.
    /// </exception>
    public Money In(int index)
    {
        // Bands is read rather than Buckets, so a profile with no bands throws here instead of
        // failing on null.
        if (index < 0 || index >= Bands.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        return Bands[index].Total;
    }

    /// <summary>
    /// Two profiles bucketed against the **same** bands add up band for band —
    /// an empty side is the empty box, not another bucketing, so the other one
    /// passes through.
    /// </summary>
    public AgeingProfile Plus(AgeingProfile other)
    {
        IReadOnlyList<AgeingBucket> left = Bands;
        IReadOnlyList<AgeingBucket> right = other.Bands;

        // A side with no bands is the empty value, so the other side passes through unchanged,
        // together with its totals.
        if (left.Count == 0)
        {
            return other;
        }

        if (right.Count == 0)
        {
            return this;
        }

        // Only the number of bands is checked: two bucketings with the same count but different
        // edges are still added band by band.
        if (left.Count != right.Count)
        {
            throw new InvalidOperationException(
                "Two ageing profiles with different bucketings cannot be added (O224, RPT-PLT-019).");
        }

        List<AgeingBucket> bands = new(left.Count);

        for (int index = 0; index < left.Count; index++)
        {
            // Everything on the left band other than Total and Count, such as its edges, is kept
            // from this side.
            bands.Add(left[index] with {
                Total = left[index].Total + right[index].Total,
                Count = left[index].Count + right[index].Count
            });
        }

        // The due date goes with whichever side is further past due; on a tie
        // this side's is kept.
        DateOnly? oldestDue = OldestDaysPastDue >= other.OldestDaysPastDue
            ? OldestPastDueDate
            : other.OldestPastDueDate;

        return new AgeingProfile(
            Total + other.Total,
            bands,
            Undated + other.Undated,
            PastDue + other.PastDue,
            Math.Max(OldestDaysPastDue, other.OldestDaysPastDue),
            oldestDue);
    }

    /// <summary>
    /// An empty profile for a customer with nothing open: every band zeroed.
    /// </summary>
    public static AgeingProfile Empty(IReadOnlyList<int> boundaries, Currency currency)
    {
        Money zero = Money.Zero(currency);

        // The bands are built through the same Fold as Age uses with no debts, so an empty profile
        // has as many bands as a real one for the same boundaries and can be added to it with
        // Plus.
        return new(
            zero,
            PayablesAgeing.Fold(Array.Empty<(int DaysPastDue, Money Outstanding)>(), boundaries, currency),
            zero,
            zero,
            0,
            null);
    }
}

/// <summary>
/// A book aged into fixed bands of days past due, with when it was last paid.
/// </summary>
[EditionFeature(Feature.Reporting)]
public readonly record struct BillAgeing
{
    /// <param name="Days0To30">Fell past the due date and not yet 31 days past it.</param>
    /// <param name="Over90">More than 90 days.</param>
    /// <param name="OldestDays">
    /// Whole days the oldest unpaid bill has run past its due date.
    /// </param>
    /// <param name="LastPaidUtc">
    /// When this account last paid anything, and `null` if it never has.
    /// </param>
    public BillAgeing(
        Money Total,
        Money Days0To30,
        Money Days31To60,
        Money Days61To90,
        Money Over90,
        int OldestDays,
        DateTimeOffset? LastPaidUtc)
    {
        // Each band is taken as given; nothing here checks that the bands add up to Total.
        this.Total = Total;
        this.Days0To30 = Days0To30;
        this.Days31To60 = Days31To60;
        this.Days61To90 = Days61To90;
        this.Over90 = Over90;
        this.OldestDays = OldestDays;
        this.LastPaidUtc = LastPaidUtc;
    }

    /// <summary>
    /// Everything unpaid.
    /// </summary>
    public Money Total { get; init; }

    /// <summary>Fell past the due date and not yet 31 days past it.</summary>
    public Money Days0To30 { get; init; }

    /// <summary>
    /// Due 31 to 60 days past the due date.
    /// </summary>
    public Money Days31To60 { get; init; }

    /// <summary>
    /// Due 61 to 90 days past the due date.
    /// </summary>
    public Money Days61To90 { get; init; }

    /// <summary>More than 90 days.</summary>
    public Money Over90 { get; init; }

    /// <summary>
    /// Whole days the oldest unpaid bill has run past its due date.
    /// </summary>
    public int OldestDays { get; init; }

    /// <summary>
    /// When this account last paid anything, and `null` if it never has.
    /// </summary>
    public DateTimeOffset? LastPaidUtc { get; init; }

    /// <summary>
    /// Every band but the first.
    /// </summary>
    public Money Overdue => Days31To60 + Days61To90 + Over90;

    /// <summary>
    /// The zero ageing: every band zero and no payment on record.
    /// </summary>
    public static BillAgeing None(Currency currency)
    {
        // Every amount shares the one currency, so adding any of them to this ageing's bands stays
        // within that currency.
        Money zero = Money.Zero(currency);

        return new(zero, zero, zero, zero, zero, 0, null);
    }
}

/// <summary>
/// One customer, how long they have been waiting and what is overdue.
/// </summary>
[EditionFeature(Feature.Reporting)]
public readonly record struct CustomerWait
{
    /// <summary>
    /// The values are stored as given, with no check on the name, the day count or the amount.
    /// </summary>
    public CustomerWait(string CustomerName, int Days, Money Overdue)
    {
        this.CustomerName = CustomerName;
        this.Days = Days;
        this.Overdue = Overdue;
    }

    public string CustomerName { get; init; }

    public int Days { get; init; }

    public Money Overdue { get; init; }
}
