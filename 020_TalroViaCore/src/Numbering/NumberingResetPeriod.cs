namespace TalroVia.Core.Numbering;

/// <summary>
/// When a numbering series starts over. Persisted by value on the series definition
/// and on its counter, so a member never changes its value. Every period is measured in business
/// days, read through the shop's <see cref="TalroVia.Core.Time.BusinessDayCalendar"/>.
/// </summary>
/// <remarks>The last block names the same periods under the other words the code base uses.</remarks>
public enum NumberingResetPeriod
{
    /// <summary>The series never restarts: one continuous period.</summary>
    Never = 0,

    /// <summary>The series restarts every business day.</summary>
    Daily = 1,

    /// <summary>The series restarts on the first business day of each month.</summary>
    Monthly = 2,

    /// <summary>The series restarts on the first business day of each calendar year.</summary>
    Annually = 3,

    /// <summary>The series restarts on the first day of each financial year.</summary>
    FinancialYear = 4,

    /// <summary>Another word for <see cref="Daily"/>.</summary>
    Day = Daily,

    /// <summary>Another word for <see cref="Daily"/>.</summary>
    BusinessDay = Daily,

    /// <summary>Another word for <see cref="Monthly"/>.</summary>
    Month = Monthly,

    /// <summary>Another word for <see cref="Monthly"/>.</summary>
    BusinessMonth = Monthly,

    /// <summary>Another word for <see cref="Annually"/>.</summary>
    BusinessYear = Annually,

    /// <summary>Another word for <see cref="FinancialYear"/>.</summary>
    PerFinancialYear = FinancialYear,

    /// <summary>Another word for <see cref="FinancialYear"/>.</summary>
    FiscalYear = FinancialYear,
}
