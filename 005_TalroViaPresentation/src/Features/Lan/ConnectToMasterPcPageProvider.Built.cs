/*
 * Supplies the access page for connecting to a Master PC, claiming only
 * AccessPage.ConnectToMasterPc. Each Create call builds a fresh view model from the injected
 * services plus the context's navigator, then hands it out with a view factory.
 */
using TalroVia.Application.Network;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Editions;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Access;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Lan;

/// <summary>
/// Builds the "Connect to a Master PC" page.
/// </summary>
[EditionFeature(Feature.LanOperation)]
public sealed class ConnectToMasterPcPageProvider : IAccessPageProvider
{
    private readonly ILocaliser localiser;
    private readonly IMasterPcConnector connector;
    private readonly TimeProvider time;
    private readonly Func<MasterPcFound, bool, Task> connected;
    private readonly Action signIn;

    public ConnectToMasterPcPageProvider(ILocaliser localiser, IMasterPcConnector connector,
        TimeProvider time, Func<MasterPcFound, bool, Task> connected, Action signIn)
    {
        // Every dependency is checked here, so a null fails at construction rather than later when
        // a page is built.
        this.localiser = localiser ?? throw new ArgumentNullException(nameof(localiser));
        this.connector = connector ?? throw new ArgumentNullException(nameof(connector));
        this.time = time ?? throw new ArgumentNullException(nameof(time));
        this.connected = connected ?? throw new ArgumentNullException(nameof(connected));
        this.signIn = signIn ?? throw new ArgumentNullException(nameof(signIn));
    }

    public bool CanBuild(AccessPage page) => page == AccessPage.ConnectToMasterPc;

    public AccessPageContent Create(AccessPageContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var viewModel = new ConnectToMasterPcViewModel(
            localiser, context.Navigator, connector, time, connected, signIn);
        // The factory captures this viewModel, so any view it makes binds to the same instance the
        // returned content carries.
        return new AccessPageContent(AccessPage.ConnectToMasterPc, viewModel,
            () => new ConnectToMasterPcView(viewModel));
    }
}
