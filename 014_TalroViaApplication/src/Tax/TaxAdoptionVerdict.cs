/*
 * Outcomes of activating a tax group: activated, unknown, already active, not computable or
 * archived.
 */
namespace TalroVia.Application.Tax;

public enum TaxAdoptionVerdict
{
    Activated = 1,
    UnknownGroup = 2,
    AlreadyActive = 3,
    NotComputable = 4,
    Archived = 5
}
