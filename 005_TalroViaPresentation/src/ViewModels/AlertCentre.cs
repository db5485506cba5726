using System;
using System.Collections.Frozen;
using TalroVia.Application.Alerts;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The surface services the Alert Centre resolves from when a user opens it.</summary>
/// <remarks>
/// Eight services and six delegates give the centre fourteen positional parameters. They are one idea:
/// <em>what the Alert Centre needs</em>, so they travel together as one group.
///
/// Holds no defaults: no parameter of this record defaults, so nothing here ever picks which clock a
/// caller forgot.
/// </remarks>
[EditionFeature(Feature.OperateAlerts)]
public sealed record AlertCentreServices(ILocaliser Localiser, IValueFormatter Formatter,
    EvaluateAlertsOperation Alerts, AcknowledgeAlertOperation Acknowledge, ViewAlertHistoryOperation History,
    IUserStore Users, IPermissionSet Permissions, INotifier Notifier,
    Func<UserActor> Actor,
    Func<DateOnly> Today, Func<DayOfWeek> FirstDayOfWeek, Func<DateTimeOffset> Now,
    Func<DateOnly, DateOnly, BusinessDayRange> DayBounds, Func<string, bool, bool> SetStripHidden);

/// <summary>
/// How to start fixing an alert from its card: the label the card shows, the kind of fix, where it leads,
/// whether it replaces the open screen, and an optional fallback label and destination.
/// </summary>
[EditionFeature(Feature.OperateAlerts)]
public sealed record AlertFix(ResourceKey Label, AlertFixKind Kind,
    NavigationDestination Destination, bool ReplacesOpen,
    ResourceKey? FallbackLabel = null, NavigationDestination? Fallback = null);
