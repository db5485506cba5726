namespace TalroVia.Core.Numbering;

/// <summary>
/// A piece a numbering template substitutes when a number is rendered: written
/// <c>{BR}</c>, <c>{RG}</c>, <c>{YY}</c>, <c>{MM}</c> and <c>{DD}</c> in a prefix or suffix.
/// </summary>
public enum NumberingToken
{
    /// <summary><c>{BR}</c>: the branch code of the series' scope.</summary>
    BranchCode,

    /// <summary><c>{RG}</c>: the register code; only a register-scoped series may use it.</summary>
    RegisterCode,

    /// <summary><c>{YY}</c>: the business day's year, two digits.</summary>
    Year,

    /// <summary><c>{MM}</c>: the business day's month, two digits.</summary>
    Month,

    /// <summary><c>{DD}</c>: the business day's day of the month, two digits.</summary>
    Day,
}
