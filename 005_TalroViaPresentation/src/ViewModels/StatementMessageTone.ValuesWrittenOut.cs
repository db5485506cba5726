/*
 * Statement message tones: information or warning.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.CustomerStatements)]
public enum StatementMessageTone
{
    Info = 1,
    Warning = 2,
}
