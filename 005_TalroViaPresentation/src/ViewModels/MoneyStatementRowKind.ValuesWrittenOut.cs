/*
 * Money statement row kinds: line, subtotal, total, heading and child.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.MoneyStatements)]
public enum MoneyStatementRowKind
{
    Line = 0,
    Subtotal = 1,
    Total = 2,
    Heading = 3,
    Child = 4,
}
