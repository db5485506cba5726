using System;
using Avalonia.Controls;
using FluentIcons.Common;
using TalroVia.Application.Onboarding.Access;

namespace TalroVia.Presentation.Access;

/// <summary>
/// A notice left for the sign-in screen.
/// </summary>
public sealed record SignInNotice(SignInVerdict Verdict, string Code = "");

/// <summary>
/// Carries facts between access screens.
/// </summary>
public sealed class AccessPageSession
{
    /// <summary>
    /// Each slot holds at most one value; leaving another overwrites the earlier one unseen.
    /// </summary>
    private SignInNotice? notice;
    private AccessCallFailure? refusal;

    /// <summary>For announcements that outlive the page which produced them.</summary>
    public event EventHandler<string>? Announced;

    public void LeaveNotice(SignInNotice left)
    {
        ArgumentNullException.ThrowIfNull(left);
        notice = left;
    }

    public SignInNotice? TakeNotice()
    {
        // Taking clears the slot, so a notice is delivered to one reader only, and a second take
        // returns null.
        var taken = notice;
        notice = null;
        return taken;
    }

    /// <summary>Carries a refused call to the next screen.</summary>
    public void LeaveRefusal(AccessCallFailure left)
    {
        ArgumentNullException.ThrowIfNull(left);
        refusal = left;
    }

    public AccessCallFailure? TakeRefusal()
    {
        // Same one-shot rule as notices: the refusal is gone once taken.
        var taken = refusal;
        refusal = null;
        return taken;
    }

    public void Announce(string text) => Announced?.Invoke(this, text);
}

/// <summary>
/// What each access page builds against.
/// </summary>
public sealed record AccessPageContext(
    AccessSetupState State,
    IAccessPageNavigator Navigator,
    bool RetryAtOnce
);

/// <summary>
/// CreateView is a factory, so each call builds a fresh control over the same view model.
/// </summary>
public sealed record AccessPageContent(
    AccessPage Page,
    object ViewModel,
    Func<Control> CreateView
);

public sealed record CornerAction(string Label, Symbol Glyph, Action Invoke);
