/*
 * Names two supplier states numbered from one, so the default value zero matches neither.
 */
namespace TalroVia.Domain.Procurement;

public enum SupplierStatus
{
    Active = 1,
    Archived = 2,
}
