using Avalonia.Controls;
using TalroVia.Application.Network;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Access;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Lan;

/// <summary>
/// Builds the page the door hands over the connect-to-a-Master-PC questions.
/// </summary>
[EditionFeature(Feature.Lan)]
public sealed class ConnectToMasterPcPageProvider : IAccessPageProvider
{
    private readonly ILocaliser localiser;
    private readonly IMasterPcConnector connector;
    private readonly TimeProvider time;
    private readonly Func<MasterPcFound, bool, Task> connected;
    private readonly Action signIn;

    /// <summary>Hands the provider the dependencies the page needs.</summary>
    /// <param name="localiser">Supplies the page's text.</param>
    /// <param name="connector">Looks for Master PCs and connects this Workstation to one.</param>
    /// <param name="time">The clock the page's timing runs on.</param>
    /// <param name="connected">Hands the chosen Master PC over to the door.</param>
    /// <param name="signIn">Puts the Sign in action up for the first person.</param>
    public ConnectToMasterPcPageProvider(
        ILocaliser localiser,
        IMasterPcConnector connector,
        TimeProvider time,
        Func<MasterPcFound, bool, Task> connected,
        Action signIn)
    {
        // Every dependency is checked here, once. A missing one then fails when the provider is
        // built, not later when the page is first opened.
        this.localiser = localiser ?? throw new ArgumentNullException(nameof(localiser));
        this.connector = connector ?? throw new ArgumentNullException(nameof(connector));
        this.time = time ?? throw new ArgumentNullException(nameof(time));
        this.connected = connected ?? throw new ArgumentNullException(nameof(connected));
        this.signIn = signIn ?? throw new ArgumentNullException(nameof(signIn));
    }

    /// <inheritdoc />
    public bool CanBuild(AccessPage page) => page is AccessPage.ConnectToMasterPc;

    /// <inheritdoc />
    public AccessPageContent Create(AccessPageContext context)
    {
        // The navigator is read from the context, so a null context has to be rejected before the
        // model is built.
        ArgumentNullException.ThrowIfNull(context);

        // Each call builds a fresh view model, so state from an earlier visit to this page is
        // never carried over to the next one.
        var model = new ConnectToMasterPcViewModel(localiser, context.Navigator, connector, time, connected, signIn);

        // The view is made later by the factory, but it shares this same model instance, so what
        // the view shows and what the page holds always agree.
        return new AccessPageContent(AccessPage.ConnectToMasterPc, model, () => new ConnectToMasterPcView(model));
    }
}
