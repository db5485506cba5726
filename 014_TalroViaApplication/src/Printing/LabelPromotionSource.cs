using TalroVia.Core.Editions;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Printing;

/// <summary>The who/what/which of one unit price that carries a promotion: the line that priced the unit,
/// the uid of every product the promotion applies to, and the device's condition bits
/// (<see cref="DeviceConditions"/>) that every member shares.</summary>
[EditionFeature(Feature.LabelDesigner)]
public sealed record LabelPromotionSource(LinePromotion Promotion, IReadOnlyList<Guid> ProductUids, int DeviceConditions = 0);
