using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>One disbursement source whose documentary reference is read for a wages payout.</summary>
[EditionFeature(Feature.Salary)]
public readonly record struct PayLegSource(int SourceType, Guid SourceUid);

/// <summary>A request for the documentary references of wage payout sources.</summary>
[EditionFeature(Feature.Salary)]
public sealed record PayDocumentRefsRequest(IReadOnlyList<PayLegSource> Sources);
