using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Features.Promotions;

/// <summary>A stored promotion, the row the catalogue,
/// GUI, and execute mutations share.
/// </summary>
/// <remarks><para><paramref name="ScaledPercentage"/> is the scale-4
/// percentage (2500 = 25%); <paramref name="AmountPerUnit"/>
/// is set when <paramref name="Kind"/> is
/// <see cref="PromotionKind.Amount"/> (the migration 0474 CHECK).</para>
/// <para>The <paramref name="DeviceConditions"/> mask limits which units,
/// by their recorded condition, the promotion applies to.</para></remarks>
[EditionFeature(Feature.Promotions)]
public sealed record Promotion(
	Guid Uid,
	string Name,
	string Description,
	PromotionKind Kind,
	long ScaledPercentage,
	Money? AmountPerUnit,
	DateOnly StartsOn,
	DateOnly EndsOn,
	PromotionState State,
	DateOnly? StoppedOn,
	/// <summary>The eligible <see cref="PromotionConditions"/> mask.</summary>
	int DeviceConditions = 0)
{
	/// <summary>Whether this promotion admits a unit by the *unit's*
	/// recorded condition.</summary>
	public bool AppliesToUnit(DeviceCondition? condition) =>
		PromotionConditions.Admits(DeviceConditions, condition);

	/// <summary>The one wall-date rule: active and
	/// <paramref name="day"/> within the date range.</summary>
	public bool RunsOn(DateOnly day) =>
		State is PromotionState.Active && day >= StartsOn && day <= EndsOn;

	/// <summary>What the GUI list shows as STATUS on <paramref name="today"/>'s
	/// date — one definition shared by the widget and the screens.
	/// <see cref="PromotionStatus.Running"/> here means *in range
	/// today*.
	/// </summary>
	public PromotionStatus StatusOn(DateOnly today) => (State, today) switch
	{
		(PromotionState.Draft, _) => PromotionStatus.Draft,
		(PromotionState.Stopped, _) => PromotionStatus.Stopped,
		(_, var d) when d < StartsOn => PromotionStatus.Scheduled,
		(_, var d) when d > EndsOn => PromotionStatus.Ended,
		_ => PromotionStatus.Running,
	};

	/// <summary>The line this promotion puts on a sale: a percentage off,
	/// or an amount off per unit, ending on <see cref="EndsOn"/>.
	/// </summary>
	public LinePromotion ToLine() => Kind is PromotionKind.Percentage
		? LinePromotion.OfPercentage(Uid, Name, ScaledPercentage, EndsOn)
		: LinePromotion.OfAmount(Uid, Name,
			AmountPerUnit ?? throw new InvalidOperationException("An amount promotion carries its amount (migration 0474's CHECK)."),
			EndsOn);
}
