using System;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// Everything the pay setup page needs, bundled so the host passes one
/// value instead of a dozen operations, the currency, the formatter, and
/// the seams for new keys, staff names and notifications.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed record StaffSetupServices(
    ViewPayRulesOperation Rules,
    SetPayRulesOperation SetRules,
    AddHolidayOperation AddHoliday,
    RemoveHolidayOperation RemoveHoliday,
    Func<UserActor> Actor,
    ILocaliser Localiser,
    IValueFormatter Formatter,
    Currency Currency,
    Func<DateOnly> Today,
    Func<Guid> NewKey,
    Func<Guid, string> NameOf)
{
    /// <summary>
    /// Optional notifier for status messages raised by the page.
    /// </summary>
    public INotifier? Notifier { get; init; }

    /// <summary>
    /// Optional unsaved-draft guard for a switch that would discard it.
    /// </summary>
    public DraftLeaveGuard? DraftLeave { get; init; }
}
