using System;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// Everything the pay statement page needs, bundled so the host passes one
/// value instead of twelve, including the pay page's own services passed
/// through unchanged.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed record StaffStatementServices(
    ViewPayStatementOperation Statement,
    ViewPayEstimateOperation Estimate,
    ViewPayRegisterOperation Register,
    ViewPaySetupOperation PaySetup,
    Func<UserActor, Guid, string, DateOnly?, System.Threading.CancellationToken, System.Threading.Tasks.Task<StaffMemberOutcome>> Archive,
    StaffPayPageServices Pay,
    Func<UserActor> Actor,
    ILocaliser Localiser,
    IValueFormatter Formatter,
    Currency Currency,
    Func<DateOnly> Today,
    Func<Guid> NewKey)
{
    /// <summary>
    /// Optional hand-off to the finished payslip document.
    /// </summary>
    public PayslipRoute? PayslipRoute { get; init; }
}
