using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>The answer a payslip read gives: the verdict and, when allowed, the value.</summary>
[EditionFeature(Feature.Payslips)]
public sealed record PayView<T>(PayReadVerdict Verdict, T Value) where T : class;
