/*
 * Names the outcomes of turning a customer into a supplier, including refusals for walk-in and
 * archived customers.
 */
namespace TalroVia.Application.Parties;

public enum BecomeSupplierVerdict
{
    Applied = 1,
    UnknownCustomer = 2,
    WalkInCannotBeASupplier = 3,
    CnicMalformed = 4,
    NameOrPhoneRequired = 5,
    CustomerArchived = 6,
    CnicRequired = 7,
}
