using System.Buffers.Binary;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// The condition, battery, <c>PTA</c> and serial details a seller taps in
/// <em>once</em>, when a second-hand phone is sold — and the
/// copy of them that is kept on the sale line.
/// </summary>
/// <remarks>
/// <para>
/// <b>Every property is optional.</b> A seller who has typed nothing yet has one of
/// these, and it must be possible to hold one without demanding anything.
/// </para>
/// <para>
/// <b><c>Codes</c> is not the unit's codes.</b> This is the copy <em>written on the
/// line</em>, kept so a later edit of the unit cannot quietly rewrite a sales document
/// that was printed yesterday. The unit remains the single holder.
/// </para>
/// </remarks>
public sealed record UnitFactsCopy(
    DeviceCondition? Condition,
    int? BatteryHealthPercent,
    int? BatteryCycleCount,
    string Note,
    bool? CarrierLocked,
    bool? PtaApproved,
    IReadOnlyList<DeviceCode>? Codes = null)
{
    /// <summary>The codes, with <c>null</c> read as <em>none</em>.</summary>
    public IReadOnlyList<DeviceCode> Codes { get; init; } = Codes ?? [];

    /// <summary>True when the seller has typed nothing — there is nothing to copy.</summary>
    public bool IsEmpty =>
        Condition is null
        && BatteryHealthPercent is null
        && BatteryCycleCount is null
        && Note.Length == 0
        && CarrierLocked is null
        && PtaApproved is null
        && Codes.Count == 0;

    /// <inheritdoc />
    public bool Equals(UnitFactsCopy? other)
    {
        // A null other is never equal; a record's own equality would also check the runtime type,
        // but the type is sealed so none is lost here.
        if (other is null) return false;

        // Note is compared ordinally, so a change of case or accent is a different copy.
        if (Condition != other.Condition
            || BatteryHealthPercent != other.BatteryHealthPercent
            || BatteryCycleCount != other.BatteryCycleCount
            || !string.Equals(Note, other.Note, StringComparison.Ordinal)
            || CarrierLocked != other.CarrierLocked
            || PtaApproved != other.PtaApproved)
            return false;

        // Codes compare in order, so the same codes listed in another order make the copies
        // unequal.
        return Codes.SequenceEqual(other.Codes);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Built from the same members <c>Equals</c> compares — <c>Note</c> ordinally, as the
    /// comparison does — so two equal copies hash equal.
    /// </remarks>
    public override int GetHashCode()
    {
        var code = new HashCode();
        code.Add(Condition);
        code.Add(BatteryHealthPercent);
        code.Add(BatteryCycleCount);
        code.Add(Note, StringComparer.Ordinal);
        code.Add(CarrierLocked);
        code.Add(PtaApproved);

        // Each code is added in list order, matching the ordered SequenceEqual in Equals.
        foreach (var entry in Codes)
            code.Add(entry);

        return code.ToHashCode();
    }

    /// <summary>
    /// Takes the copy from what the seller typed, keeping the <c>PTA</c> answer only while
    /// the country asks for it.
    /// </summary>
    /// <remarks>
    /// An answer the country does not ask for is copied as <em>absence</em>, never as
    /// <see cref="DeviceFactsProblem.PtaNotAskedHere"/>. <c>Take</c> copies; it does not
    /// complain.
    /// </remarks>
    public static UnitFactsCopy Take(
        DeviceCondition? condition,
        int? batteryHealthPercent,
        int? batteryCycleCount,
        string? note,
        DeviceFacts facts,
        string? country,
        IReadOnlyList<DeviceCode>? codes = null)
    {
        ArgumentNullException.ThrowIfNull(facts);

        // A null note becomes an empty string and a note of spaces becomes empty, so IsEmpty can
        // rely on Note.Length alone.
        return new UnitFactsCopy(
            condition,
            batteryHealthPercent,
            batteryCycleCount,
            (note ?? string.Empty).Trim(),
            facts.CarrierLocked,
            DeviceFactsPolicy.AsksForPta(country) ? facts.PtaApproved : null,
            codes);
    }
}
