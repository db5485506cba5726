namespace TalroVia.Presentation.Features.StaffPay;

using TalroVia.Core.Editions;

/// <summary>
/// What scopes a payslip share: the slip to deliver and its staff member's display name.
/// </summary>
/// <param name="Uid">The payslip.</param>
/// <param name="Number">Its document number, shown in the question's headline.</param>
/// <param name="StaffName">The staff member's display name.</param>
[EditionFeature(Feature.StaffPayAndAttendance)]
public sealed record PayslipRef(Guid Uid, string Number, string StaffName);
