/*
 * Which way a statement balance points, numbered one to three.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Customers;

[EditionFeature(Feature.CustomerCredit)]
public enum StatementDirection
{
    Settled = 1,
    OwesYou = 2,
    YouOwe = 3,
}
