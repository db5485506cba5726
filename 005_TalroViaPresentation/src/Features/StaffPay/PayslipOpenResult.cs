using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>What came of opening a payslip by its number.</summary>
[EditionFeature(Feature.StaffPay)]
public enum PayslipOpenResult
{
    /// <summary>Opened.</summary>
    Opened,

    /// <summary>BadNumber.</summary>
    BadNumber,

    /// <summary>NotOpened.</summary>
    NotOpened,
}
