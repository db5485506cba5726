using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Access;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Licensing;

/// <summary>
/// This person's trial is over, so the app says so instead of looking like nothing is wrong.
/// The WhatsApp support block and the different-account route are the ways forward.
/// </summary>
[EditionFeature(Feature.TrialAlreadyUsedScreen)]
public sealed class TrialAlreadyUsedViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly IAccessPageNavigator navigator;
    private readonly AccessSignIn signIn;

    private readonly IExternalLauncher launcher;

    public TrialAlreadyUsedViewModel(
        ILocaliser localiser,
        IAccessPageNavigator navigator,
        AccessSignIn signIn,
        IExternalLauncher launcher)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(navigator);
        ArgumentNullException.ThrowIfNull(signIn);
        ArgumentNullException.ThrowIfNull(launcher);

        this.localiser = localiser;
        this.navigator = navigator;
        this.signIn = signIn;
        this.launcher = launcher;

        // Gives every bound property a non-null value before Resolve runs, since Resolve is also
        // an override called later.
        Steps = [];
        // Empty strings stand only until Resolve fills them from the localiser.
        StepsName = Heading = Lede = WhatsAppLabel = DifferentAccountLabel = string.Empty;
        Resolve();
    }

    /// <summary>The step the setup page marks as active.</summary>
    public int CurrentStep { get; } = 1;

    /// <summary>The step labels the setup page shows.</summary>
    public IReadOnlyList<string> Steps { get; private set; }

    public string StepsName { get; private set; }

    public string Heading { get; private set; }

    public string Lede { get; private set; }

    public string WhatsAppLabel { get; private set; }

    public string DifferentAccountLabel { get; private set; }

    /// <summary>
    /// Opens WhatsApp on support's number with the licence message.
    /// </summary>
    public Task<bool> OpenWhatsAppAsync()
        => SignUpSupport.OpenChatAsync(launcher, "+15550100000", localiser.Text(SignUpStringKeys.SupportMessageLicence));

    /// <summary>
    /// Drops the sign-in identifier and asks the navigator to move on with a different
    /// account; returns whether the navigator accepted that.
    /// </summary>
    public bool UseDifferentAccount()
    {
        // The stored identifier is forgotten before navigating, so the next sign-in starts without
        // it even if the navigator declines the event.
        signIn.Identifier.Forget();
        return navigator.Apply(new AccessFlowEvent.UseDifferentAccount()).Accepted;
    }

    /// <summary>
    /// Runs from the constructor and again through LocalisedViewModel, so it only reassigns from
    /// the localiser and holds no other state.
    /// </summary>
    protected override void Resolve()
    {
        Steps = SignUpSupport.Steps(localiser);
        // StepsName is built from the step list, so Steps must be set first.
        StepsName = SignUpSupport.StepsName(localiser, Steps);
        Heading = localiser.Text(SignUpStringKeys.P1cHeading);
        Lede = localiser.Text(SignUpStringKeys.P1cLede);
        WhatsAppLabel = localiser.Text(SignUpStringKeys.P1cWhatsApp);
        DifferentAccountLabel = localiser.Text(SignUpStringKeys.P1DifferentAccount);
    }
}
