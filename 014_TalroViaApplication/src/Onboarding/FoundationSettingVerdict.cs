namespace TalroVia.Application.Onboarding;

/// <summary>
/// What <c>ApplyFoundationSetting</c> did with one row. The barrier is not one
/// bool: a wrong-named kind is <see cref="WrongKind"/> and its own
/// fault, which "the barrier held" must never stand in for.
/// </summary>
public enum FoundationSettingVerdict
{
    /// <summary>
    /// The row was written.
    /// </summary>
    Applied = 1,

    /// <summary>Already the value: the write was not attempted.</summary>
    NoChange,

    /// <summary>
    /// The row named is not one this path may write.
    /// </summary>
    NotAFoundationSetting,

    /// <summary>Named as a name but missing its kind - or the other way round.</summary>
    WrongKind,

    /// <summary>
    /// The business already has finalised history, so the foundation setting is no longer changed
    /// here.
    /// </summary>
    HistoryExists,

    /// <summary>A completed business's tax behaviour is not edited through this path.</summary>
    OnboardingComplete,

    /// <summary>
    /// Changing currency recomputes the business and transactions
    /// have no source-evidence representation to recompute, so an unsupported
    /// change is refused rather than applied as a bare code swap.
    /// </summary>
    CurrencyUnsupported,

    /// <summary>
    /// Signed in, but not this branch's coordinator: applying against this
    /// database's own sequence would issue a reference this branch never agreed
    /// to use. Nothing was written, and this is the circumstance a screen turns
    /// into a draft rather than a fault.
    /// </summary>
    NotCoordinator,
}
