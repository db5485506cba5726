/*
 * Statement fields: None as zero, Customer the only other.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.CustomerStatements)]
internal enum StatementField
{
    None = 0,
    Customer = 1,
}
