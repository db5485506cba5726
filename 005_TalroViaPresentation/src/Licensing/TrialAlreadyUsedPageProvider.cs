/*
 * Supplies the page for AccessPage.TrialAlreadyUsed. CanBuild matches only that page, and Create
 * builds a TrialAlreadyUsedViewModel from the stored localiser, sign-in and launcher plus the
 * context's navigator.
 */
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Access;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Licensing;

/// <summary>
/// Presents <see cref="AccessPage.TrialAlreadyUsed"/>.
/// </summary>
[EditionFeature(Feature.TelephoneTrial)]
public sealed class TrialAlreadyUsedPageProvider : IAccessPageProvider
{
  private readonly ILocaliser localiser;
  private readonly AccessSignIn signIn;
  private readonly IExternalLauncher launcher;

  public TrialAlreadyUsedPageProvider(ILocaliser localiser, AccessSignIn signIn, IExternalLauncher launcher)
  {
    ArgumentNullException.ThrowIfNull(localiser);
    ArgumentNullException.ThrowIfNull(signIn);
    ArgumentNullException.ThrowIfNull(launcher);

    this.localiser = localiser;
    this.signIn = signIn;
    this.launcher = launcher;
  }

  public bool CanBuild(AccessPage page) => page == AccessPage.TrialAlreadyUsed;

  public AccessPageContent Create(AccessPageContext context)
  {
    ArgumentNullException.ThrowIfNull(context);

    TrialAlreadyUsedViewModel viewModel = new(localiser, context.Navigator, signIn, launcher);

    // The view is built later by the factory, but every view it makes uses the single view model
    // created here.
    return new AccessPageContent(AccessPage.TrialAlreadyUsed, viewModel, () => new TrialAlreadyUsedView(viewModel));
  }
}
