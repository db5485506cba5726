/*
 * Opening results run from Applied at 1 to Failed at 5, so zero names none.
 */
namespace TalroVia.Presentation.Suppliers;

public enum SupplierOpeningResult
{
    Applied = 1,

    AlreadySet,

    NotPermitted,

    Locked,

    Failed
}
