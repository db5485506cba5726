using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// What the staff person page's pay tab needs, assembled in one place: reading the person's pay
/// setup, setting the pay basis and profile, and the words, figures and clock it shows them in.
/// </summary>
/// <param name="PaySetup">Reads the person's pay setup and history.</param>
/// <param name="SetBasis">Sets how the person is paid, from a date.</param>
/// <param name="SetProfile">Sets the person's overtime and pays-offs.</param>
/// <param name="Rules">The shop's pay rules now.</param>
/// <param name="Actor">Who acts; null when nobody is signed in.</param>
/// <param name="Localiser">The tab's words.</param>
/// <param name="Formatter">Formats the tab's figures and dates.</param>
/// <param name="Currency">The shop's currency.</param>
/// <param name="Today">The business day now.</param>
/// <param name="NewKey">A new key for a change, so a repeated save is made once.</param>
[EditionFeature(Feature.StaffPay)]
public sealed record StaffMemberPayServices(
    ViewPaySetupOperation PaySetup,
    SetPayBasisOperation SetBasis,
    SetPayProfileOperation SetProfile,
    Func<PayRules> Rules,
    Func<UserActor?> Actor,
    ILocaliser Localiser,
    IValueFormatter Formatter,
    Currency Currency,
    Func<DateOnly> Today,
    Func<Guid> NewKey)
{
    /// <summary>Shows the tab's passing notices; null shows none.</summary>
    public INotifier? Notifier { get; init; }
}
