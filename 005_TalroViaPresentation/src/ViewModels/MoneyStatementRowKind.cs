using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>How a row of a money statement is drawn.</summary>
[EditionFeature(Feature.MoneyReports)]
public enum MoneyStatementRowKind
{
    /// <summary>
    /// Line is zero, so a row left at its default draws as an ordinary line.
    /// </summary>
    Line = 0,
    Subtotal = 1,
    Total = 2,
    Heading = 3,
    Child = 4
}
