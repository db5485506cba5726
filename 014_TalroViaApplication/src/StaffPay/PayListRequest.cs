using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>Asks for the list of who should be paid, optionally as of a given day.</summary>
[EditionFeature(Feature.Payslips)]
public readonly record struct PayListRequest(DateOnly? AsOf = null);
