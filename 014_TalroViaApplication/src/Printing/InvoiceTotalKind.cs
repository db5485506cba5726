/*
 * Three kinds of invoice total. They are numbered from one, so the zero default names none of
 * them.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.InvoicePrinting)]
public enum InvoiceTotalKind
{
    Ordinary = 1,
    Grand = 2,
    Balance = 3,
}
