namespace TalroVia.Application.Numbering;

/// <summary>
/// Cautions that do not stop the series from working. The card shows them
/// beside the fact that saving will still move what prints next, because a
/// caution is what keeps a valid save from being mistaken for a confirmation
/// of it.
/// </summary>
public enum NumberingWarning
{
    /// <summary>
    /// A series scoped to a branch issues from one counter shared by every
    /// register in it, so the invoice text of the two tills interleaves: a
    /// register without its own row asks the branch and is numbered by
    /// whichever till asked first.
    /// </summary>
    BranchScopedWithSeveralRegisters = 1,

    /// <summary>
    /// Changing scope does not carry the old counter along; the new scope starts counting on its
    /// own.
    /// </summary>
    ScopeChangeStartsANewCounter,

    /// <summary>
    /// The series conflicts with the tax regime in force, but can still be saved.
    /// </summary>
    TaxRegimeConflict,
}
