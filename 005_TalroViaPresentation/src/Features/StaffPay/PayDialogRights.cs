using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// "پرداخت به پرسنل" — rights for the staff pay dialog.
/// Each right is separately toggleable so the caller
/// (dialog / staff page) can hide whole sections that aren't permitted.
/// </summary>
[EditionFeature(Feature.StaffPayroll)]
public sealed record PayDialogRights(
    bool CanPay,
    bool CanAdvance,
    bool CanSeeBalances);
