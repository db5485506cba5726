/*
 * A return device step keyed by LineUid that exposes its match state, code and note, with Refresh,
 * Reset, Confirm and a bool-returning ClearText.
 */
using System;

namespace TalroVia.Presentation.ViewModels;

public interface IReturnDeviceStep
{
    Guid LineUid { get; }

    bool IsMatched { get; }

    string PresentedCode { get; }

    string LineNote { get; }

    void Refresh();

    void Reset();

    void Confirm();

    bool ClearText();
}
