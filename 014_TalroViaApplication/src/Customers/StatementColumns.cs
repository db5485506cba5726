/*
 * Holds customer statement data for the Reports edition feature: StatementRow carries one line's
 * six text cells, its direction and caption, opening and info flags and an optional time.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Customers;

/// <summary>The columns a statement line is rendered with.</summary>
[EditionFeature(Feature.Reports)]
public sealed record StatementRow(
    string Date,
    string What,
    string Details,
    string Gave,
    string Got,
    string Balance,
    StatementDirection Direction,
    string DirectionCaption,
    bool IsOpening,
    DateTimeOffset? At = null,
    bool IsInfo = false);

/// <summary>
/// Has one string for each of StatementRow's six text cells, from Date to Balance, and nothing for
/// its direction, flags or time.
/// </summary>
[EditionFeature(Feature.Reports)]
public sealed record StatementColumns(string Date, string What, string Details, string Gave, string Got, string Balance);
