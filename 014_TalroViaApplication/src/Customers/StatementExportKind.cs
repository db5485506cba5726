/*
 * Ways a statement can be exported: print, PDF or share.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Customers;

[EditionFeature(Feature.CustomerCredit)]
public enum StatementExportKind
{
    Print = 1,
    Pdf = 2,
    Share = 3,
}
