using System;
using Avalonia.Controls;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Formatting;
using TalroVia.Core.Localisation;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Access.Onboarding;

/// <summary>
/// A page together with the view model the host has to be able to ask
/// what the page is about, without knowing WHICH page it is.
/// </summary>
public sealed record OnboardingPage(Control View, AccessPageViewModel ViewModel);

/// <summary>
/// Builds the pages this family of the access setup owns, from the flow
/// the host manages. It does not move the flow itself.
/// </summary>
public sealed class OnboardingPageFactory
{
    private readonly IAccessSetupFlow _flow;
    private readonly ILocaliser _localiser;
    private readonly CountryPresets _presets;
    private readonly ISystemRegion _region;
    private readonly IValueFormatter _formatter;
    private readonly Func<DateTimeOffset> _now;
    private readonly bool _licenceHeldByThisComputer;
    private readonly SupportContact? _support;

    public OnboardingPageFactory(
        IAccessSetupFlow flow,
        ILocaliser localiser,
        CountryPresets presets,
        ISystemRegion region,
        IValueFormatter formatter,
        Func<DateTimeOffset> now,
        bool licenceHeldByThisComputer = false,
        SupportContact? support = null)
    {
        ArgumentNullException.ThrowIfNull(flow);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(presets);
        ArgumentNullException.ThrowIfNull(region);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(now);

        _flow = flow;
        _localiser = localiser;
        _presets = presets;
        _region = region;
        _formatter = formatter;
        _now = now;
        _licenceHeldByThisComputer = licenceHeldByThisComputer;
        _support = support;
    }

    /// <summary>
    /// Whether this family builds the given page. The host keeps the
    /// pages this does not name.
    /// </summary>
    public static bool Handles(AccessPage page)
        => page is AccessPage.BusinessType or AccessPage.Country or AccessPage.BusinessProfile
            or AccessPage.Administrator or AccessPage.AdministratorReturning or AccessPage.WelcomeBack;

    /// <summary>
    /// The page the flow is on now, built against it. Null on a page this
    /// family does not build.
    /// </summary>
    public OnboardingPage? CreateCurrent() => Create(_flow.Current.Page);

    /// <summary>
    /// The page asked for, built against the flow. Null on a page this
    /// family does not build.
    /// </summary>
    public OnboardingPage? Create(AccessPage page)
        => page switch
        {
            AccessPage.BusinessType => Build(
                new BusinessTypePageViewModel(_flow, _localiser),
                viewModel => new BusinessTypePageView(viewModel)),
            AccessPage.Country => Build(
                new CountryPageViewModel(_flow, _localiser, _presets, _region, _now),
                viewModel => new CountryPageView(viewModel)),
            AccessPage.BusinessProfile => Build(
                new BusinessProfilePageViewModel(_flow, _localiser, _presets),
                viewModel => new BusinessProfilePageView { DataContext = viewModel }),
            AccessPage.Administrator or AccessPage.AdministratorReturning => Build(
                new AdministratorPageViewModel(_flow, _localiser),
                viewModel => new AdministratorPageView(viewModel)),
            AccessPage.WelcomeBack => Build(
                new WelcomeBackPageViewModel(
                    _flow,
                    _localiser,
                    _formatter,
                    _now,
                    _licenceHeldByThisComputer,
                    _support),
                viewModel => new WelcomeBackPageView(viewModel)),
            _ => null,
        };

    /// <summary>
    /// The view is built from the view model, so the pair always refers to the same instance.
    /// </summary>
    private static OnboardingPage Build<TViewModel>(TViewModel viewModel, Func<TViewModel, Control> view)
        where TViewModel : AccessPageViewModel
        => new(view(viewModel), viewModel);
}
