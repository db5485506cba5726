namespace TalroVia.Application.Sales;

/// <summary>
/// How strongly one guarded action is held back, as a set of independent requirements rather
/// than one value that has to name them all.
///
/// A single enum is the wrong shape here: Refund needs confirming, approving, a reason and a
/// PIN, and "or"-ing the names costs half the safety silently. Callers test for the requirement
/// they care about, never for the whole value. There is no universal verb - confirming a sale
/// clear is not approving a refund - so the enum stays a set of nouns even where two actions
/// need the same one.
/// </summary>
[System.Flags]
public enum ActionSafeguard
{
    /// <summary>
    /// Flags values are powers of two so they combine; test each one with HasFlag, never by
    /// comparing the whole value.
    /// </summary>
    None = 0,
    Confirmation = 1,
    Approval = 2,
    Pin = 4,
    Reason = 8,
}
