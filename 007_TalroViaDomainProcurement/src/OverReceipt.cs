namespace TalroVia.Domain.Procurement;

/// <summary>
/// Is a received amount within the ordered amount plus the merchant's
/// tolerance (the "Mottagningstolerans — acceptera upp till N% mer"
/// setting)?  Arithmetic only: the caller passes the summed amounts and
/// the merchant's percent.
/// </summary>
public static class OverReceipt
{
    /// <summary>
    /// True when <paramref name="receivedScaledUnits"/> is at most
    /// <paramref name="orderedScaledUnits"/> plus <paramref name="tolerancePercent"/>
    /// percent of it.  The products are computed in Int128, so they cannot
    /// overflow in the middle of the comparison.  A negative tolerance
    /// counts as zero.
    /// </summary>
    public static bool Within(long orderedScaledUnits, long receivedScaledUnits, long tolerancePercent)
        => (Int128)receivedScaledUnits * 100
           <= (Int128)orderedScaledUnits * (100 + Math.Max(0, tolerancePercent));
}
