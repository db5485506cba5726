/*
 * Builds the first-run onboarding pages for the access setup host. On each request it wraps the
 * host's navigator in a new HostedAccessFlow, gives that to an OnboardingPageFactory, and returns
 * the page's view model with its view. Before returning, it passes any refusal held by the session
 * to the page's own refusal method. On the welcome-back page it also connects the support actions
 * to the launcher and clipboard, when those were supplied. HostedAccessFlow turns page calls into
 * navigator events, adding fresh ids and sending only hashed administrator credentials.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Formatting;
using TalroVia.Core.Localisation;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Access.Onboarding;

/// <summary>
/// Serves the first-run stages to the access setup host.
/// </summary>
public sealed class OnboardingPageProvider : IAccessPageProvider
{
    /// <summary>
    /// These services are kept for the provider's lifetime and shared by every page it builds; only
    /// the flow is created per request.
    /// </summary>
    private readonly ILocaliser _localiser;
    private readonly CountryPresets _presets;
    private readonly ISystemRegion _region;
    private readonly IValueFormatter _formatter;
    private readonly Func<DateTimeOffset> _now;
    private readonly IAdministratorCredentials _credentials;
    private readonly IIdGenerator _ids;
    private readonly bool _licenceHeldByThisComputer;
    private readonly SupportContact? _support;
    /// <summary>
    /// Launcher and clipboard are optional; when either is null, the matching support event on the
    /// welcome-back page gets no handler.
    /// </summary>
    private readonly IExternalLauncher? _launcher;
    private readonly IClipboardWriter? _clipboard;

    public OnboardingPageProvider(
        ILocaliser localiser,
        CountryPresets presets,
        ISystemRegion region,
        IValueFormatter formatter,
        Func<DateTimeOffset> now,
        IAdministratorCredentials credentials,
        IIdGenerator ids,
        bool licenceHeldByThisComputer = false,
        SupportContact? support = null,
        IExternalLauncher? launcher = null,
        IClipboardWriter? clipboard = null)
    {
        // Launcher, clipboard and support contact may be null; the other seven services are
        // required.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(presets);
        ArgumentNullException.ThrowIfNull(region);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(now);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(ids);

        _localiser = localiser;
        _presets = presets;
        _region = region;
        _formatter = formatter;
        _now = now;
        _credentials = credentials;
        _ids = ids;
        _licenceHeldByThisComputer = licenceHeldByThisComputer;
        _support = support;
        _launcher = launcher;
        _clipboard = clipboard;
    }

    /// <summary>
    /// Whether the given page is one of the first-run stages built here.
    /// </summary>
    public bool CanBuild(AccessPage page) => OnboardingPageFactory.Handles(page);

    /// <summary>
    /// Builds the stage the flow is on now.
    /// </summary>
    public AccessPageContent Create(AccessPageContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // A new factory and flow are made on each call, so the page is bound to this context's
        // navigator rather than to one held by the provider.
        var factory = new OnboardingPageFactory(
            new HostedAccessFlow(context.Navigator, _credentials, _ids),
            _localiser,
            _presets,
            _region,
            _formatter,
            _now,
            _licenceHeldByThisComputer,
            _support);

        // CanBuild and the factory's switch cover the same six pages, so this throw is reached
        // only when Create is called for a page CanBuild rejects.
        var page = factory.Create(context.State.Page)
            ?? throw new InvalidOperationException("The host asked for a page this family does not build.");

        // The refusal the host holds for this page is taken once and shown.
        if (context.Navigator.Session.TakeRefusal() is { } refusal)
        {
            // The refusal is applied after the view model is constructed, so it sits on top of the
            // page's initial state; on the country page, the next change of country or zone clears
            // it again.
            ShowRefusal(page.ViewModel, refusal);
        }

        if (page.ViewModel is WelcomeBackPageViewModel welcome)
        {
            // The support handlers capture this view model and session, so they stay attached for
            // as long as the view model lives.
            OfferSupport(welcome, context.Navigator.Session);
        }

        // The view factory returns the control that was already built, so the host gets the same
        // instance each time it calls it.
        return new AccessPageContent(context.State.Page, page.ViewModel, () => page.View);
    }

    /// <summary>
    /// Wires the held page's support actions to the platform, where a
    /// launcher or a clipboard was given.
    /// </summary>
    private void OfferSupport(WelcomeBackPageViewModel welcome, AccessPageSession session)
    {
        if (_launcher is { } launcher)
        {
            // The support number and message text are read when the event fires, not when the
            // handler is attached.
            welcome.SupportWhatsAppRequested += (_, _) => SignUpSupport.OpenChatAsync(
                launcher,
                welcome.SupportWhatsApp,
                _localiser.Text(AccessOnboardingStringKeys.WelcomeSupportMessage));
        }

        if (_clipboard is { } clipboard)
        {
            welcome.SupportCopyRequested += async (_, _) =>
            {
                // ConfigureAwait(true) resumes on the captured context, so Announce runs back on
                // that context, and only when WriteAsync reports success.
                if (await clipboard.WriteAsync(welcome.SupportNumber).ConfigureAwait(true))
                {
                    session.Announce(_localiser.Text(AccessStringKeys.NumberCopied));
                }
            };
        }
    }

    /// <summary>
    /// Shows the server's refusal on the field it was about, by asking the
    /// page itself. The administrator page tells a username refusal from a
    /// workstation-name one by the field's own prefix.
    /// </summary>
    private static void ShowRefusal(object viewModel, AccessCallFailure refusal)
    {
        // A view model that matches no case, or a refusal of another kind on the three guarded
        // pages, leaves the page unchanged.
        switch (viewModel)
        {
            case AdministratorPageViewModel administrator:
                // The administrator case has no Kind guard. A Field such as
                // "/device/computer_name/x" shows the computer-name message, and any other field
                // shows the username message.
                if (refusal.Field.StartsWith("/device/computer_name", StringComparison.Ordinal))
                {
                    administrator.ShowComputerNameRefused();
                }
                else
                {
                    administrator.ShowUsernameRefused();
                }

                break;

            // Only rejected-field refusals show on the other pages; other failures are not
            // shown on a field.
            case BusinessProfilePageViewModel profile
                when refusal is { Kind: AccessCallFailureKind.FieldRejected }:
                profile.ShowServerRefusal(refusal.Field);
                break;

            case BusinessTypePageViewModel businessType
                when refusal is { Kind: AccessCallFailureKind.FieldRejected }:
                businessType.ShowServerRefusal();
                break;

            case CountryPageViewModel country
                when refusal is { Kind: AccessCallFailureKind.FieldRejected }:
                country.ShowServerRefusal();
                break;
        }
    }
}

/// <summary>
/// The flow the host serves a page from, exposed to the page as the same
/// contract the page already talks to.
/// </summary>
internal sealed class HostedAccessFlow : IAccessSetupFlow
{
    /// <summary>
    /// The flow keeps no state of its own; Current reads the navigator's state fresh on each
    /// access.
    /// </summary>
    private readonly IAccessPageNavigator _navigator;
    private readonly IAdministratorCredentials _credentials;
    private readonly IIdGenerator _ids;

    public HostedAccessFlow(IAccessPageNavigator navigator, IAdministratorCredentials credentials, IIdGenerator ids)
    {
        _navigator = navigator;
        _credentials = credentials;
        _ids = ids;
    }

    public AccessSetupState Current => _navigator.State;

    public int PasswordMinimumLength => _credentials.PasswordMinimumLength;

    public AccessStep Apply(AccessFlowEvent accessEvent) => _navigator.Apply(accessEvent);

    /// <summary>
    /// Each call generates a new id, so repeated choices send distinct ids.
    /// </summary>
    public AccessStep ChooseSetUpThisComputer() => _navigator.Apply(
        new AccessFlowEvent.SetUpThisComputerChosen(_ids.NewId()));

    public AccessAdministratorOutcome FinishAdministrator(string username, Memory<char> password, Memory<char> pin, bool pinAsDefault, string? computerName = null)
    {
        ArgumentNullException.ThrowIfNull(username);

        if (Current.Page is not (AccessPage.Administrator or AccessPage.AdministratorReturning))
        {
            // Outside the administrator pages, both secret buffers are zeroed before the early
            // return, even though nothing is sent.
            AccessCredentials.Zero(password);
            AccessCredentials.Zero(pin);

            return new AccessAdministratorOutcome(Application.Security.UserAdministrationVerdict.TransitionNotAvailable, null, null);
        }

        var credentials = _credentials.Prepare(password, pin);

        // If either hash is missing, the preparation verdicts are returned with no step, and no
        // event reaches the navigator.
        if (credentials.PasswordHash is not { } passwordHash || credentials.PinHash is not { } pinHash)
        {
            return new AccessAdministratorOutcome(credentials.Verdict, credentials.CredentialVerdict, null);
        }

        // Only the hashes go into the event, together with a fresh id and the optional computer
        // name.
        var step = _navigator.Apply(new AccessFlowEvent.AdministratorEntered(username, passwordHash, pinHash, pinAsDefault, _ids.NewId(), computerName));

        // Accepted here means the credentials were prepared; the navigator's own answer to the
        // event is carried in the step.
        return new AccessAdministratorOutcome(Application.Security.UserAdministrationVerdict.Accepted, null, step);
    }
}
