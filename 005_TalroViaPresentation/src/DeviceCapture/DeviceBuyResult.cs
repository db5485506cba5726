using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Domain.Procurement;

namespace TalroVia.Presentation.DeviceCapture;

/// <summary>The guard's verdict plus the <see cref="PurchaseOutcome"/> of the buy.</summary>
[EditionFeature(Feature.DeviceRetail)]
public sealed record DeviceBuyResult(GuardVerdict Verdict, PurchaseOutcome Outcome);
