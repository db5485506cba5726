/*
 * Bit flags over medicine fields; members combine with bitwise OR, and None is zero.
 */
namespace TalroVia.Application.Catalog;

[Flags]
public enum MedicineField
{
    None = 0,
    GenericName = 1,
    Strength = 2,
    DosageForm = 4,
    StorageConditions = 8,
}
