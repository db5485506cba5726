using TalroVia.Application.Onboarding.Access;

namespace TalroVia.Presentation.Access;

/// <summary>What an access page moves the flow through: the accepted state, the facts carried between screens, and the events it applies.</summary>
public interface IAccessPageNavigator
{
    /// <summary>The accepted workflow state.</summary>
    AccessSetupState State { get; }

    /// <summary>Facts carried between access screens.</summary>
    AccessPageSession Session { get; }

    /// <summary>Applies an event to the flow; an accepted step shows the page it leads to.</summary>
    AccessStep Apply(AccessFlowEvent accessEvent);
}
