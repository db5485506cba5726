/*
 * Statement stages: choosing, then the statement itself.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.CustomerStatements)]
public enum StatementStage
{
    Choose = 1,
    Statement = 2,
}
