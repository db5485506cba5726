/*
 * Carries the fields a caller submits when editing one unit.
 */
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

public readonly record struct UnitEdit(
    Guid Uid,
    string Code,
    string Name,
    string Abbreviation,
    int DecimalPlaces,
    UnitClass Class);
