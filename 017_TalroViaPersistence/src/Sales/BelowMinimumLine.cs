using System;
using TalroVia.Core.Monetary;

namespace TalroVia.Persistence.Sales;

/// <summary>
/// One line's below-the-floor facts: the line's index, the unit minimum, the floor figure,
/// the figure actually charged and the uid of the approver.
/// </summary>
internal readonly record struct BelowMinimumLine(
    int LineIndex,
    Money UnitMinimum,
    Money FloorFigure,
    Money Figure,
    Guid ApproverUid)
{
    /// <summary>
    /// The per-unit shortfall — <c>FloorFigure − Figure</c> — floored at zero. Does <b>not</b>
    /// multiply by quantity.
    /// </summary>
    public Money Shortfall => Figure < FloorFigure
        ? FloorFigure - Figure
        : Money.Zero(FloorFigure.Currency);
}
