using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>Salaries &amp; Wages, and the undated arithmetic beside it.</summary>
[EditionFeature(Feature.StaffPay)]
public readonly record struct StaffOwedRequest;
