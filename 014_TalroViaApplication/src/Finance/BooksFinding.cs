namespace TalroVia.Application.Finance;

/// <summary>
/// One entry whose recorded figure disagrees with what its rows add up to.
/// </summary>
public readonly record struct BooksFinding(
    BooksDiscrepancy Discrepancy,
    /// <summary>The entry, so it can be shown and found.</summary>
    Guid SubjectUid,
    /// <summary>The entry's number, for display.</summary>
    string SubjectNumber,
    BooksFigureKind Kind,
    /// <summary>The total the store has for it.</summary>
    long Expected,
    /// <summary>The total the rows added up to.</summary>
    long Found);
