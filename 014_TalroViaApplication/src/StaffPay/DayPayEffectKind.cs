using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>What a day's mark is, as far as paying for it goes</summary>
[EditionFeature(Feature.StaffAttendance)]
public enum DayPayEffectKind
{
    /// <summary>The day is not paid in any way</summary>
    NotPaid = 0,

    /// <summary>Paid at the ordinary daily amount</summary>
    Ordinary = 1,

    /// <summary>Paid for overtime hours</summary>
    Overtime = 2,

    /// <summary>
    /// Takes 3, after Overtime. NotPaid is 0 and is therefore default(DayPayEffectKind).
    /// </summary>
    Correction = 3
}
