/*
 * Roles of statement figures: opening, gave, got, closing, numbered from one.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.CustomerStatements)]
public enum StatementFigureRole
{
    Opening = 1,
    Gave = 2,
    Got = 3,
    Closing = 4,
}
