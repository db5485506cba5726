/*
 * Filter kinds a report offers: single or multiple choice, range, date, text, search.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public enum ReportFilterKind
{
    SingleChoice = 0,
    MultiChoice = 1,
    Range = 2,
    Date = 3,
    Text = 4,
    Search = 5,
}
