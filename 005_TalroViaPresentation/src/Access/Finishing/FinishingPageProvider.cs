/*
 * Builds the view model and deferred view for the last three access set-up pages, with the
 * dependencies and the licensed and backup flags given once at construction. Create switches on
 * the page in the context's state, asks the formatter factory for a fresh formatter on each build,
 * and wraps the model with a view factory in AccessPageContent.
 */
using Avalonia.Controls;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Access.Finishing;

/// <summary>The pages at the end of access set-up, and the one provider for both kinds of ending.</summary>
/// <remarks>
/// The shell asks <see cref="CanBuild" /> first, and only then calls <see cref="Create" />.
/// </remarks>
public sealed class FinishingPageProvider(
    ILocaliser localiser,
    IAccessFinishing finishing,
    FinishingSession session,
    Func<Core.Formatting.IValueFormatter> formatter,
    TimeProvider time,
    IExternalLauncher launcher,
    IClipboardWriter clipboard,
    bool licensed,
    bool hasBackup
) : IAccessPageProvider
{
    /// <summary>
    /// Each dependency is null-checked here, so a wiring gap fails when the provider is built
    /// rather than when a page is first shown.
    /// </summary>
    private readonly ILocaliser localiser =
        localiser ?? throw new ArgumentNullException(nameof(localiser));

    private readonly IAccessFinishing finishing =
        finishing ?? throw new ArgumentNullException(nameof(finishing));

    private readonly FinishingSession session =
        session ?? throw new ArgumentNullException(nameof(session));

    private readonly Func<Core.Formatting.IValueFormatter> formatter =
        formatter ?? throw new ArgumentNullException(nameof(formatter));

    private readonly TimeProvider time = time ?? throw new ArgumentNullException(nameof(time));

    private readonly IExternalLauncher launcher =
        launcher ?? throw new ArgumentNullException(nameof(launcher));

    private readonly IClipboardWriter clipboard =
        clipboard ?? throw new ArgumentNullException(nameof(clipboard));

    /// <summary>
    /// Keep this list in step with the cases in Create: a page accepted here but not handled there
    /// reaches the default case and throws.
    /// </summary>
    public bool CanBuild(AccessPage page) =>
        page is AccessPage.FinishingSetup or AccessPage.SettingUpThisComputer or AccessPage.Ready;

    public AccessPageContent Create(AccessPageContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Finishing set-up and setting up this computer share one view model and view, and differ only by the
        // flag passed last.
        switch (context.State.Page)
        {
            case AccessPage.FinishingSetup:
            case AccessPage.SettingUpThisComputer:
            {
                // A new model is made on every call, so nothing held by the model carries over
                // from an earlier build of the page.
                var model = new FinishingPageViewModel(
                    localiser,
                    context.Navigator,
                    finishing,
                    session,
                    formatter(),
                    time,
                    FinishingPageViewModel.Schedule,
                    launcher,
                    clipboard,
                    licensed,
                    context.State.Page is AccessPage.SettingUpThisComputer
                );
                // The view is made later by the lambda, and it captures this same model, so the
                // view and the content share one instance.
                return new AccessPageContent(context.State.Page, model, () => new FinishingPageView(model));
            }
            case AccessPage.Ready:
            {
                // Only the ready page takes hasBackup, and it gets neither the launcher nor the
                // clipboard.
                var model = new ReadyPageViewModel(localiser, formatter(), session, licensed, hasBackup);
                return new AccessPageContent(AccessPage.Ready, model, () => new ReadyPageView(model));
            }
            default:
                // The page itself is reported as the actual value, so the message shows which page
                // was not handled.
                throw new ArgumentOutOfRangeException(
                    nameof(context),
                    context.State.Page,
                    "This provider does not build that page."
                );
        }
    }
}
