/*
 * Thirteen outcomes of a unit edit, numbered one to thirteen, so the zero default names no
 * outcome.
 */
namespace TalroVia.Application.Catalog;

public enum UnitVerdict
{
    Applied = 1,
    NoChange = 2,
    NameRequired = 3,
    CodeInvalid = 4,
    DuplicateCode = 5,
    DecimalPlacesOutOfRange = 6,
    ClassInvalid = 7,
    Unknown = 8,
    CodeLocked = 9,
    InUseLocked = 10,
    ShippedLocked = 11,
    ArchiveBlockedInUse = 12,
    DefaultUnit = 13,
}
