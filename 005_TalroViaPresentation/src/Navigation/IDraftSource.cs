/*
 * Exposes a destination and a dirty flag; AskToLeave takes a proceed callback instead of returning
 * a decision.
 */
using System;

namespace TalroVia.Presentation.Navigation;

public interface IDraftSource
{
    NavigationDestination Destination { get; }

    bool IsDirty { get; }

    void AskToLeave(Action proceed);
}
