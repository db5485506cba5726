using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// <b>The set-basis command:</b> the kind of pay basis a staff
/// member is on from <see cref="EffectiveFrom"/> onward, and the amount that goes with it.
/// <see cref="Amount"/> is always a <see cref="Money"/>.
/// </summary>
[EditionFeature(Feature.Billing)]
public sealed record SetPayBasis(
    Guid StaffUid,
    DateOnly EffectiveFrom,
    PayBasisKind Kind,
    Money Amount,
    Guid RequestUid = default);
