using TalroVia.Core.Numbering;

namespace TalroVia.Application.Numbering;

/// <summary>
/// The numbering scheme's place in SQLite.
///
/// Writes are handed to <c>AuditedSynchronisableEntityWriter</c>, which audits,
/// journals, and marks the database changed in the same transaction as the save.
/// A series lives in no branch, because the same default set ships everywhere
/// and the departmental exception (a petrol workstation with its own JV register
/// next to the shop's NS one) is a different series rather than a branch choice.
///
/// The reads that a counter needs are here although no counter is mutated in this
/// slice: the numbering screen and the later seeding work consume them, and putting them
/// behind the store rather than reading inside the Data project is what keeps the
/// rule "if the series identity moves, one Data codec moves and no caller does".
/// </summary>
public interface INumberingSeriesStore
{
    /// <summary>
    /// Finds a series by identifier.
    /// </summary>
    NumberingSeriesDefinition Find(Guid uid);
    /// <summary>
    /// Sees only active series; once a series is archived it is no longer found here, which is why
    /// the confirmation flow uses FindByKey.
    /// </summary>
    NumberingSeriesDefinition FindByBinding(NumberedDocumentType documentType, Guid branchUid, Guid? registerUid);

    /// <summary>
    /// The series with these parts, archived or not.
    ///
    /// This is what the confirmation flow needs and what
    /// <see cref="FindByBinding"/> cannot give it: a series confirmed and then
    /// superseded still numbered documents, and <see cref="FindByBinding"/>
    /// stops seeing it the moment it is archived, so scoping the same parts
    /// elsewhere silently created a second series over text already in use.
    /// </summary>
    NumberingSeriesDefinition FindByKey(NumberingSeriesKey key);

    /// <summary>Active series only, in creation order.</summary>
    IReadOnlyList<NumberingSeriesDefinition> List();

    /// <summary>
    /// Writes go through the audited writer, which records the change in the same transaction as
    /// the save.
    /// </summary>
    void Add(NumberingSeriesDefinition series);

    /// <summary>Accepted changes replace the existing series row and greater revision.</summary>
    void Update(NumberingSeriesDefinition series);
}
