namespace TalroVia.Presentation.Features.StaffPay;

using System.Threading.Tasks;

using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;

/// <summary>
/// The page's wires to payslip sharing: the operation preparing a slip, the seam opening the
/// messenger with a number and a message, and the shop's name.
/// </summary>
/// <param name="Operation">Prepares a payslip for a hand-over.</param>
/// <param name="Open">Opens the messenger for a number with a message; reports how that went.</param>
/// <param name="ShopName">The shop's trading name for the message headline.</param>
[EditionFeature(Feature.StaffPayAndAttendance)]
public sealed record PayslipSharing(
    SharePayslipOperation Operation,
    Func<string, string, Task<PayslipOpenResult>> Open,
    Func<string> ShopName);
