/*
 * Declares contracts that pages implement: reporting an unsaved draft and deferring departure
 * through a callback, deciding whether a page may be shown again, and shown or hidden notices.
 */
using System;

namespace TalroVia.Presentation.Navigation;

public interface IDraftSource
{
    NavigationDestination Destination { get; }

    bool IsDirty { get; }

    void AskToLeave(Action proceed);
}

public interface IPageKeepGate
{
    bool MayBeShownAgain { get; }
}

public interface IPageLifecycle
{
    void OnShown(bool firstTime);

    void OnHidden();
}

public interface IPageViewLifecycle
{
    void OnPageShown(bool firstTime);

    void OnPageHidden();
}
