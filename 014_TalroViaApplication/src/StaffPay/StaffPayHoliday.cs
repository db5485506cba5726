using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>Declares a holiday range on this business's branch.
/// Without <see cref="LastDay"/> the holiday is the single <see cref="FirstDay"/>.</summary>
[EditionFeature(Feature.Billing)]
public sealed record AddHoliday(
    string Name,
    DateOnly FirstDay,
    DateOnly? LastDay = null,
    Guid RequestUid = default);

/// <summary>Removes a declared holiday, with an optional reason.</summary>
[EditionFeature(Feature.Billing)]
public sealed record RemoveHoliday(
    Guid HolidayUid,
    string Reason = "");
