using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.StaffPay;

/// <summary>What a person had EARNED in commission when they left and is still owed.</summary>
/// <param name="StaffUid">The person it is owed to.</param>
/// <param name="Amount">What they had earned and not been paid.</param>
/// <param name="LeftOn">When they left.</param>
[EditionFeature(Feature.Store)]
public sealed record PayCommissionOwed(Guid StaffUid, Money Amount, DateOnly LeftOn);
