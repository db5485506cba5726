using TalroVia.Core.Editions;

namespace TalroVia.Domain.Finance.StaffPay;

/// <summary>A worked day's attendance status.</summary>
[EditionFeature(Feature.StaffPayroll)]
public enum DayStatus
{
    /// <summary>
    /// The explicit values start at one, so a default zero is no status.
    /// </summary>
    Present = 1,
    HalfDay = 2,
    Absent = 3,
    PaidLeave = 4,

    /// <summary>Paid leave, by its shorter name.</summary>
    Leave = PaidLeave,
}
