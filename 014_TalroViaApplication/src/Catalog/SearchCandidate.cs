using TalroVia.Core.Search;

namespace TalroVia.Application.Catalog;

/// <summary>One index row a prefix read found: the record, the term it matched and that term's field.</summary>
/// <param name="EntityUid">The record the term belongs to.</param>
/// <param name="Term">The stored term.</param>
/// <param name="Weight">The field the term was written in.</param>
public readonly record struct SearchCandidate(Guid EntityUid, string Term, SearchTermWeight Weight);
