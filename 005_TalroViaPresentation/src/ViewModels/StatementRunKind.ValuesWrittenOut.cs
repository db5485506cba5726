/*
 * Kinds of text run in a statement: plain, name, amount, date.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.CustomerStatements)]
public enum StatementRunKind
{
    Plain = 1,
    Name = 2,
    Amount = 3,
    Date = 4,
}
