using TalroVia.Core.Search;

namespace TalroVia.Application.Catalog;

/// <summary>One normalised term a record is found by, with the strongest field it came from.</summary>
/// <param name="Term">The normalised term.</param>
/// <param name="Weight">The field the term was written in.</param>
public readonly record struct SearchTermEntry(string Term, SearchTermWeight Weight);
