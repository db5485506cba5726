namespace TalroVia.Application.Reporting;

/// <summary>
/// The kind of value a report cell holds, which decides its format and its alignment.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public enum ReportCellKind
{
    /// <summary>
    /// Text is left as written; the numeric kinds below are formatted and aligned by kind.
    /// </summary>
    Text = 1,
    Count,
    Quantity,

    /// <summary>An amount, shown in the business's own currency.</summary>
    Money,

    /// <summary>A fraction, [0, 1], shown as a percentage.</summary>
    Percent,

    /// <summary>
    /// A day with no time part, shown in the reader's locale.
    /// </summary>
    Date,

    /// <summary>The screen's name for <see cref="Count"/>: a plain number.</summary>
    Number = Count,
}
