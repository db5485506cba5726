namespace TalroVia.Application.Numbering;

/// <summary>
/// What accepting the editor's input did, for the screen to present. The first two
/// are the ordinary outcomes; the rest are the refusals named in its
/// acceptance, each carrying what the confirmation card needs in order to say what
/// it refused rather than failing silently.
/// </summary>
public enum NumberingChangeVerdict
{
    /// <summary>The series changed and the counter operation below decided what issued next.</summary>
    Applied = 1,

    /// <summary>Everything typed read back the same. Not an error.</summary>
    NoChange,

    /// <summary>The branch chosen is not one this database holds: nothing to number in.</summary>
    UnknownBranch,

    /// <summary>The register chosen is not one this database holds.</summary>
    UnknownRegister,

    /// <summary>The register exists, but on a different branch than the one scheduled.</summary>
    RegisterNotInBranch,

    /// <summary>
    /// The typed parts will not hold a series. Carries the first fault, which is
    /// forwarded from <c>NumberingSeriesFault</c> rather than phrased here so the
    /// wording stays in the language catalogue like every other validation message.
    /// </summary>
    Invalid,

    /// <summary>Protection number 1: another series owns this scope.</summary>
    ScopeAlreadyInUse,

    /// <summary>Protection number 2: another series owns this document type and scope pair.</summary>
    BindingAlreadyInUse,

    /// <summary>The scheduled branch has several registers and no register was chosen.</summary>
    UnsafeBranchScopeOnMultiTillBranch = 12,

    /// <summary>
    /// A boundary to another number is written unlocked and <em>will</em> change
    /// which number prints next. Pressing Save again does not confirm it: the card
    /// has to be answered, because confirming the same save that carried a changed
    /// prefix is exactly how a second series came to exist.
    /// </summary>
    ConfirmationRequired = 9,

    /// <summary>
    /// The identifier names no series this database holds.
    /// </summary>
    UnknownSeries,

    /// <summary>
    /// The series exists but holds another document type. The type is permanent for
    /// a series' whole life: it keys the counter, so changing it would orphan the
    /// counter and make issuance look a new number with no connection to the last.
    /// </summary>
    DocumentTypeImmutable,
}
