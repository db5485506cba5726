using System.Diagnostics.CodeAnalysis;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Reporting;

/// <summary>
/// One branch of a needs-action count query, already in SQLite form. Several of these can be
/// joined with OR into a WHERE clause.
/// </summary>
/// <param name="Text">
///   SQL for the predicate. If <see cref="TakesMarker"/> is true, this text contains a <c>?</c>
///   for the cutoff parameter the caller supplies.
/// </param>
/// <param name="TakesMarker">
///   True when the caller must bind the cutoff value to this predicate's <c>?</c>. False for a
///   predicate that needs no parameter.
/// </param>
[EditionFeature(Feature.Reporting)]
internal readonly record struct SqlPredicate(string Text, bool TakesMarker)
{
    // Named factories rather than `new SqlPredicate(...)` at each call site, so the bound vs
    // constant distinction reads as a word there instead of a bare bool.
    internal static SqlPredicate Bound(string text) => new(text, true);
    /// <summary>
    /// The struct stores only the flag, not a count of markers, so a text passed here must hold no
    /// ?; with TakesMarker false the caller binds nothing, and a stray ? would be left unbound.
    /// </summary>
    internal static SqlPredicate Constant(string text) => new(text, false);
}
