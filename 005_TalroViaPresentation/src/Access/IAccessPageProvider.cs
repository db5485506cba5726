using TalroVia.Application.Onboarding.Access;

namespace TalroVia.Presentation.Access;

/// <summary>Builds the access pages it claims; the host asks its providers in order and the first that claims a page wins.</summary>
public interface IAccessPageProvider
{
    /// <summary>True when this provider builds <paramref name="page"/>.</summary>
    bool CanBuild(AccessPage page);

    /// <summary>Builds the page's view model and view factory for the state in <paramref name="context"/>.</summary>
    AccessPageContent Create(AccessPageContext context);
}
