using TalroVia.Application.SalespersonCommission;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Customers;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.Features.SalespersonCommission;

/// <summary>
/// Everything the staff commission screen needs to read a person's
/// commission standing and to change it, collected into one value.
/// </summary>
/// <param name="Read">The person's standing and rate, or <see langword="null"/>
/// when there is none.</param>
/// <param name="SetMark">Sets the person's salesperson mark.</param>
/// <param name="SetRate">Gives the person a commission rate.</param>
/// <param name="Actor">The caller.</param>
/// <param name="Permissions">The caller's rights.</param>
/// <param name="Localiser">Resolves the screen's texts.</param>
/// <param name="Formatter">Renders the screen's money.</param>
/// <param name="CreditsSalespeople">Whether the shop credits salespeople.</param>
/// <param name="DefaultRateBp">The shop's default commission rate in basis points.</param>
[EditionFeature(Feature.ManualCommission)]
public sealed record StaffCommissionServices(
    Func<Guid, StaffCommissionPerson?> Read,
    SetSalespersonMarkOperation SetMark,
    SetCommissionRateOperation SetRate,
    Func<UserActor> Actor,
    IPermissionSet Permissions,
    ILocaliser Localiser,
    IValueFormatter Formatter,
    Func<bool> CreditsSalespeople,
    Func<long> DefaultRateBp)
{
    /// <summary>Confirms changes the screen makes, when present.</summary>
    public INotifier? Notifier { get; init; }

    /// <summary>The shop-scoped terms the commission figures work in, when present.</summary>
    public Func<CommissionShopTerms?>? ShopTerms { get; init; }
}
