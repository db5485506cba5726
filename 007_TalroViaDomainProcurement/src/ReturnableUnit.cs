namespace TalroVia.Domain.Procurement;

/// <summary>A unit a supplier bill line received, identified, with whether it can still be
/// returned.</summary>
/// <remarks>The rest of the unit's identity travels as <see cref="OtherCodes"/>.</remarks>
public readonly record struct ReturnableUnit(
    Guid SerialUid,
    string Code,
    string OtherCodes,
    int State,
    bool CanReturn);
