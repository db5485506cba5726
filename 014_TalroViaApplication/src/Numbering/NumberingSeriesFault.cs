namespace TalroVia.Application.Numbering;

/// <summary>
/// One reason a series will not hold, in the order the card names them.
/// <see cref="TalroVia.Core.Numbering.NumberingPolicy"/> holds these as plain
/// English; this maps them onto protection numbers 5-9, so the
/// card can say what it forbids rather than reading an engine string aloud.
/// </summary>
public enum NumberingSeriesFault
{
    /// <summary>
    /// Zero means no fault, so a default value reads as a series that holds.
    /// </summary>
    None = 0,

    /// <summary>The branch series needs a <c>{BRANCH}</c> somewhere in it.</summary>
    BranchCodeMissing,

    /// <summary>Protection number 5: a brace that is not a token or is not closed.</summary>
    MalformedPrefix,

    /// <summary>Protection number 5, on the suffix side.</summary>
    MalformedSuffix,

    /// <summary>
    /// Protection number 6: register tokens are forbidden on a series with no
    /// register scope. On the global series this is how <c>-SL</c> and <c>-RE001</c>
    /// leak into a sale and <c>-JV001</c> into a purchase.
    /// </summary>
    RegisterTokenWithoutRegisterScope,

    /// <summary>
    /// Protection number 7: padding shorter than the largest number already
    /// issued would make that number impossible to type back exactly (number 8
    /// reading <c>000000001</c> and <c>1</c> as the same document).
    /// </summary>
    PaddedWidthOutOfRange,

    /// <summary>Protection number 9.</summary>
    StartingNumberNegative,

    /// <summary>Protection number 9: an increment under 1 would walk a counter backwards.</summary>
    IncrementTooSmall,

    /// <summary>
    /// The series resets yearly but the token that spells the year is missing:
    /// the same text would repeat every year with nothing to say which one it is.
    /// </summary>
    ResetPeriodIndistinguishable,

    /// <summary>The financial year begins on month 1..12 and day 1..28.</summary>
    FinancialYearStartInvalid,

    /// <summary>The type name is unknown. Reached only through a record another
    /// build wrote, which is why it is checked last rather than at rule zero.</summary>
    UnknownDocumentType,

    /// <summary>
    /// The register scope does not agree with the rest of the series.
    /// </summary>
    RegisterScopeInconsistent,
    /// <summary>
    /// The identifier names no series this database holds.
    /// </summary>
    UnknownSeries,
}
