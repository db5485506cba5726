/*
 * Three receivables views numbered from one; zero names no view.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Customers;

[EditionFeature(Feature.CustomerCredit)]
public enum ReceivablesView
{
    OweYou = 1,
    Overdue = 2,
    YouOwe = 3,
}
