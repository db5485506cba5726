namespace TalroVia.Application.Sales;

/// <summary>
/// The day-window rule for sale-linked refund returns. When
/// <c>returns.window_days</c> is a positive number the day is calendar, read at
/// the drawer (<see cref="DateProvider"/>), and the sale line's own
/// <c>SoldOn</c> is the origin.
/// </summary>
public static class ReturnWindow
{
    /// <summary>The integrity ceiling — one year.</summary>
    public const int MaximumDays = 365;

    /// <summary>
    /// The one window judgment, shared by BOTH value-mutation doors (the return
    /// commit and the exchange plan): the same number, the same day arithmetic
    /// against the sale line's own <c>SoldOn</c>. <c>null</c> when the judgment
    /// passes, or the window is disabled (≤ 0) — the feature stays inert.
    /// </summary>
    public static ReturnWindowFacts? Judge(int windowDays, DateOnly saleDay, DateOnly today, string saleNumber)
    {
        // Zero or a negative window switches the rule off, so every sale passes and no facts are
        // produced.
        if (windowDays <= 0)
        {
            return null;
        }

        // A default DateOnly sale day counts as an unknown date. It is refused with age -1, which
        // SaleDateUnknown then reports, rather than being measured from year 1.
        if (saleDay == default)
        {
            return new ReturnWindowFacts(-1, windowDays, saleNumber);
        }

        var age = today.DayNumber - saleDay.DayNumber;
        // The age equal to the window is still inside. For example, with a 30-day window, a sale
        // 30 days old passes and one 31 days old is refused. A sale day after today gives a
        // negative age and passes.
        return age <= windowDays ? null : new ReturnWindowFacts(age, windowDays, saleNumber);
    }

    /// <summary>
    /// The effective number, read fresh per screen and per commit — an operator
    /// change moves the very next attempt, the same rule as the receipt toggle.
    /// </summary>
    public static Func<int> FromSettings(Settings.ISettingsService settings, Settings.SettingScopeContext context)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The lambda reads the setting on every call. Clamping keeps the value within 0..365
        // before the int cast, so 500 becomes 365 and -5 becomes 0 (disabled).
        return () => (int)Math.Clamp(settings.Effective<long>(Settings.SettingsCatalog.ReturnsWindowDays, in context).Value, 0L, MaximumDays);
    }
}

/// <summary>
/// The "Why", of a sale past its window: the age the rule evaluated and the
/// window it stood against.
/// </summary>
/// <param name="SaleDateUnknown">The sale's date could not be established, so the age is
/// unknown (<c>-1</c>) — a refusal that must name the date rather than gasp at a day count.</param>
public readonly record struct ReturnWindowFacts(int SaleAgeDays, int WindowDays, string SaleNumber)
{
    /// <summary>
    /// Judge only emits a negative age as the -1 marker, because negative computed ages pass.
    /// </summary>
    public bool SaleDateUnknown => SaleAgeDays < 0;
}

/// <summary>
/// The taken question for one exchange plan: was the window actually waived,
/// and by whom. Pure — the rule and the default-deny meet at this seam, bound
/// in the tests without a context or a clock.
/// </summary>
public readonly record struct ExchangeWindowCheck(
    DateOnly SaleDay,
    string SaleNumber,
    Guid WaivedBy,
    Guid PlannedBy)
{
    /// <param name="windowDays">The effective window, read fresh at the screen.</param>
    /// <param name="commitDay">The moment of the press, not of the planning.</param>
    /// <param name="committer">The member to be attributed in the trail.</param>
    public bool Allows(int windowDays, DateOnly commitDay, Guid committer)
    {
        // Inside the window, or disabled: no waiver is consulted.
        if (ReturnWindow.Judge(windowDays, SaleDay, commitDay, SaleNumber) is null)
        {
            return true;
        }

        // An empty Guid means nobody waived, so an out-of-window exchange is denied.
        if (WaivedBy == Guid.Empty)
        {
            return false;
        }

        // A waiver by someone other than the planner passes. A self-waived plan passes only when
        // the planner commits it.
        return WaivedBy != PlannedBy || committer == PlannedBy;
    }
}

/// <summary>The window's inputs: the effective number and the approval attestation.</summary>
public sealed record ReturnWindowDependencies(Func<int> WindowDays, Security.ApprovalAttestation Approvals);

/// <summary>The door's verdict over the value judgments; Inside = none.</summary>
internal readonly record struct ReturnWindowJudgement(ReturnVerdict? Refusal, ReturnWindowFacts? Facts, Guid? Approver)
{
    public static ReturnWindowJudgement Inside => new(null, null, null);
}
