using TalroVia.Core.Monetary;

namespace TalroVia.Application.Finance;

/// <summary>What a proposed movement that leaves an account <b>below zero</b> may do.</summary>
public enum BelowZeroVerdict
{
    /// <summary>The movement leaves the balance at zero or above — nothing to decide.</summary>
    Proceed = 1,

    /// <summary>
    /// The movement would leave the balance below zero, and the caller must say whether the
    /// account may be overdrawn before anything is recorded.
    /// </summary>
    ConfirmationRequired = 3,

    /// <summary>
    /// Below zero, and allowed — the caller records the movement as an overdrawn account. The
    /// consented route comes here too.
    /// </summary>
    ProceedOverdrawn = 2,

    /// <summary>The movement is refused and nothing moved.</summary>
    Refuse = 0,
}

/// <summary>The answer to one below-zero question — never a store record.</summary>
/// <remarks>
/// Every figure is in the one currency the caller keeps its balance in.
/// </remarks>
public readonly record struct BelowZeroDecision(
    BelowZeroVerdict Verdict,
    Money Before,
    Money After)
{
    /// <summary>Whether the movement may be recorded.</summary>
    public bool MayProceed => Verdict is BelowZeroVerdict.Proceed or BelowZeroVerdict.ProceedOverdrawn;

    /// <summary>Whether the movement leaves the account below zero.</summary>
    public bool IsOverdrawn => Verdict == BelowZeroVerdict.ProceedOverdrawn;
}
