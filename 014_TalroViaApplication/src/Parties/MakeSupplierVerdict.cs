/*
 * Names the outcomes of making a linked party a supplier.
 */
namespace TalroVia.Application.Parties;

public enum MakeSupplierVerdict
{
    Applied = 1,
    NotLinked = 2,
    UnknownSupplier = 3,
    AlreadyASupplier = 4,
}
