using System;
using System.Collections.Generic;
using FluentIcons.Common;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Formatting;
using TalroVia.Core.Support;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Access.Onboarding;

/// <summary>
/// The page a signer with a business already on their account lands on: who is signed in, how the
/// account stands, and the one way on from here, setting up this computer.
/// </summary>
public sealed class WelcomeBackPageViewModel : AccessPageViewModel
{
    private readonly IValueFormatter _formatter;
    private readonly Func<DateTimeOffset> _now;
    private readonly bool _licenceHeldByThisComputer;
    private readonly SupportContact? _support;

    public WelcomeBackPageViewModel(
        IAccessSetupFlow flow,
        ILocaliser localiser,
        IValueFormatter formatter,
        Func<DateTimeOffset> now,
        bool licenceHeldByThisComputer,
        SupportContact? support)
        : base(flow, localiser)
    {
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(now);
        _formatter = formatter;
        _now = now;
        _licenceHeldByThisComputer = licenceHeldByThisComputer;
        _support = support;
        Resolve();
    }

    /// <summary>Raised when the signer asks to message support on WhatsApp.</summary>
    public event EventHandler? SupportWhatsAppRequested;

    /// <summary>Raised when the signer asks to copy the support number.</summary>
    public event EventHandler? SupportCopyRequested;

    /// <summary>The welcome page stands outside the numbered sign-up steps.</summary>
    public override int CurrentStep => 0;

    public string Heading { get; private set; } = string.Empty;

    public string SignedInLine { get; private set; } = string.Empty;

    public string BusinessName => Flow.Current.KnownBusiness?.Name ?? string.Empty;

    public WelcomeStatus Status { get; private set; } = new(WelcomeTone.Ok, string.Empty);

    public IReadOnlyList<WelcomeChoice> Choices { get; private set; } = Array.Empty<WelcomeChoice>();

    public string ChoicesName { get; private set; } = string.Empty;

    public string DifferentAccountLabel => Text(SignUpStringKeys.P1DifferentAccount);

    /// <summary>Setting up is offered unless the account's standing withholds it.</summary>
    public bool CanSetUp => !Status.WithholdsSetUp;

    /// <summary>The WhatsApp number support answers on, E.164.</summary>
    public string SupportWhatsApp => _support?.WhatsAppE164 ?? TelmeZoSupport.WhatsAppE164;

    /// <summary>The support number as it is shown and copied.</summary>
    public string SupportNumber => TelmeZoSupport.Grouped(_support?.PhoneE164 ?? SupportWhatsApp);

    /// <summary>Sets up this computer for the known business, when the standing allows it.</summary>
    public void Continue()
    {
        if (!CanSetUp) return;
        RaiseNavigatedIf(Flow.ChooseSetUpThisComputer());
    }

    public void RequestSupportWhatsApp() => SupportWhatsAppRequested?.Invoke(this, EventArgs.Empty);

    public void RequestSupportCopy() => SupportCopyRequested?.Invoke(this, EventArgs.Empty);

    protected override void Resolve()
    {
        base.Resolve();
        Heading = Text(AccessOnboardingStringKeys.WelcomeHeading);
        SignedInLine = Text(AccessOnboardingStringKeys.WelcomeSignedIn,
            ("email", Flow.Current.GoogleEmail ?? string.Empty),
            ("business", BusinessName));
        Status = StatusOf(Flow.Current.KnownBusiness?.LicenceStanding);
        ChoicesName = Text(AccessOnboardingStringKeys.WelcomeChoicesName);
        Choices =
        [
            new WelcomeChoice(Symbol.Laptop, Text(AccessOnboardingStringKeys.WelcomeSetUpThisComputer),
                Text(_licenceHeldByThisComputer
                    ? AccessOnboardingStringKeys.WelcomeSetUpLine
                    : AccessOnboardingStringKeys.WelcomeSetUpLineLite)),
        ];
    }

    /// <summary>How the account stands, in one line with its tone.</summary>
    private WelcomeStatus StatusOf(CloudLicenceStanding? standing)
    {
        if (standing is null)
            return new WelcomeStatus(WelcomeTone.Ok, Text(AccessOnboardingStringKeys.WelcomeStatusTrialStarts));

        return standing.Standing switch
        {
            CloudStanding.Active when !_licenceHeldByThisComputer
                => new WelcomeStatus(WelcomeTone.Caution, Text(AccessOnboardingStringKeys.WelcomeStatusOtherComputer)),
            CloudStanding.Active
                => new WelcomeStatus(WelcomeTone.Ok, Text(AccessOnboardingStringKeys.WelcomeStatusActive)),
            CloudStanding.Trial when standing.TrialEndsAtUtc is { } ends
                && DateOnly.FromDateTime(ends.LocalDateTime) <= DateOnly.FromDateTime(_now().LocalDateTime)
                => new WelcomeStatus(WelcomeTone.Caution, Text(AccessOnboardingStringKeys.WelcomeStatusTrialToday)),
            CloudStanding.Trial
                => new WelcomeStatus(WelcomeTone.Ok, Text(AccessOnboardingStringKeys.WelcomeStatusTrial,
                    ("date", standing.TrialEndsAtUtc is { } until ? _formatter.BusinessDate(DateOnly.FromDateTime(until.LocalDateTime)) : string.Empty))),
            CloudStanding.TrialEnded
                => new WelcomeStatus(WelcomeTone.Danger, Text(AccessOnboardingStringKeys.WelcomeStatusTrialEnded), ShowsSupport: true),
            CloudStanding.Blocked
                => new WelcomeStatus(WelcomeTone.Danger, Text(AccessOnboardingStringKeys.WelcomeStatusBlocked), ShowsSupport: true, WithholdsSetUp: true),
            _ => new WelcomeStatus(WelcomeTone.Ok, Text(AccessOnboardingStringKeys.WelcomeStatusRegistered)),
        };
    }
}
