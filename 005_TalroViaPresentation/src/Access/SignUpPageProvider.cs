/*
 * Builds the three sign-up pages that come before a business is known. CanBuild claims them by
 * page, and Create switches on the page in the context's state, building that page's view model
 * from the services injected here plus the context's navigator. Each content pairs the model with
 * a factory that creates the view over that same model instance. The retry page also gets the
 * shared static backoff schedule and the context's RetryAtOnce.
 */
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Access;

/// <summary>
/// Serves the sign-up pages before a business is known: signing in with Google, waiting on the
/// browser, and the retry page when the access service cannot be reached.
/// </summary>
public sealed class SignUpPageProvider : IAccessPageProvider
{
    /// <summary>The retry page waits 10 seconds at first and at most one minute between tries.</summary>
    public static readonly RetrySchedule Schedule =
        RetrySchedule.Backoff(TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(1));

    private readonly ILocaliser localiser;
    private readonly AccessSignIn signIn;
    private readonly IConnectivityMonitor connectivity;
    private readonly IExternalLauncher launcher;
    private readonly IClipboardWriter clipboard;
    private readonly ISystemRegion region;
    private readonly IValueFormatter formatter;
    private readonly TimeProvider time;
    /// <summary>
    /// Optional and passed only to the sign-in page.
    /// </summary>
    private readonly CornerAction? corner;

    public SignUpPageProvider(
        ILocaliser localiser,
        AccessSignIn signIn,
        IConnectivityMonitor connectivity,
        IExternalLauncher launcher,
        IClipboardWriter clipboard,
        ISystemRegion region,
        IValueFormatter formatter,
        TimeProvider time,
        CornerAction? corner = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(signIn);
        ArgumentNullException.ThrowIfNull(connectivity);
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(region);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(time);
        this.localiser = localiser;
        this.signIn = signIn;
        this.connectivity = connectivity;
        this.launcher = launcher;
        this.clipboard = clipboard;
        this.region = region;
        this.formatter = formatter;
        this.time = time;
        this.corner = corner;
    }

    /// <summary>
    /// Must name exactly the pages Create handles; a page claimed here but missing from the switch
    /// would reach the throwing default.
    /// </summary>
    public bool CanBuild(AccessPage page) =>
        page is AccessPage.SignInWithGoogle or AccessPage.ContinueInBrowser or AccessPage.CannotReachTelmeZo;

    public AccessPageContent Create(AccessPageContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The page built is the one in the accepted state, not one named by the caller.
        switch (context.State.Page)
        {
            case AccessPage.SignInWithGoogle:
            {
                var model = new SignInWithGoogleViewModel(localiser, context.Navigator, connectivity, launcher, region, corner);
                // The lambda captures the model, so whenever the host makes the view, it binds to
                // the same instance the content exposes.
                return new AccessPageContent(AccessPage.SignInWithGoogle, model, () => new SignInWithGoogleView(model));
            }
            case AccessPage.ContinueInBrowser:
            {
                var model = new ContinueInBrowserViewModel(localiser, context.Navigator, signIn, clipboard);
                return new AccessPageContent(AccessPage.ContinueInBrowser, model, () => new ContinueInBrowserView(model));
            }
            case AccessPage.CannotReachTelmeZo:
            {
                // Besides the shared services, the retry page takes the time provider, the static
                // Schedule (10 seconds at first, at most a minute) and the context's RetryAtOnce.
                var model = new CannotReachTelmeZoViewModel(localiser, context.Navigator, signIn, formatter, time, Schedule,
                    launcher, clipboard, context.RetryAtOnce);
                return new AccessPageContent(AccessPage.CannotReachTelmeZo, model, () => new CannotReachTelmeZoView(model));
            }
            default:
                // Reached only when Create is called for a page CanBuild rejects.
                throw new ArgumentOutOfRangeException(nameof(context), context.State.Page, "This provider does not build that page.");
        }
    }
}
