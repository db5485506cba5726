using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Sales;

/// <summary>
/// <b>Which device this sale line counts as</b>, carried with the line.
/// <para/>
/// <b>Every annotation is optional, and absent means "not recorded".</b>
/// <para/>
/// A <c>null</c> <see cref="Covers"/> means no covers were given, while a
/// <b>present empty list is a legitimate state</b> - the cashier cleared them
/// all. That is why the two are not flattened into one.
/// </summary>
public sealed record LineDevice
{
    /// <summary>
    /// Positional parameters are kept so the type can be built and deconstructed like a positional
    /// record, with Codes last as the one optional argument.
    /// </summary>
    public LineDevice(
        string Code,
        int? Condition,
        int? BatteryHealthPercent,
        int? BatteryCycleCount,
        string? Note,
        bool? CarrierLocked,
        bool? PtaApproved,
        bool? LocksCleared,
        Money? MinimumPrice,
        IReadOnlyList<LineDeviceCover>? Covers,
        IReadOnlyList<LineDeviceCode>? Codes = null)
    {
        // Each field is copied as given, so a null stays null and means "not recorded", never
        // false or zero.
        this.Code = Code;
        this.Condition = Condition;
        this.BatteryHealthPercent = BatteryHealthPercent;
        this.BatteryCycleCount = BatteryCycleCount;
        this.Note = Note;
        this.CarrierLocked = CarrierLocked;
        this.PtaApproved = PtaApproved;
        this.LocksCleared = LocksCleared;
        this.MinimumPrice = MinimumPrice;
        // Covers is kept as given because null (none given) and empty (all cleared) mean different
        // things.
        this.Covers = Covers;
        // Codes alone is normalised, so readers never need a null check on it.
        this.Codes = Codes ?? [];
    }

    /// <summary>
    /// The capture identifier taken at the till (an IMEI).
    /// </summary>
    public string Code { get; init; }

    /// <summary>The unit's condition.</summary>
    public int? Condition { get; init; }

    /// <summary>Battery health in percent.</summary>
    public int? BatteryHealthPercent { get; init; }

    /// <summary>Battery cycle count - the other battery question, carried independently.</summary>
    public int? BatteryCycleCount { get; init; }

    /// <summary>Free-text note.</summary>
    public string? Note { get; init; }

    /// <summary>
    /// The three flags are nullable so an unanswered question stays apart from an explicit no.
    /// </summary>
    public bool? CarrierLocked { get; init; }

    public bool? PtaApproved { get; init; }

    public bool? LocksCleared { get; init; }

    /// <summary>
    /// The <b>set-price floor</b> for this line: the unit's cost, the number a
    /// group's <b>set price</b> is checked against. <c>null</c> means no floor.
    /// </summary>
    public Money? MinimumPrice { get; init; }

    /// <summary>
    /// The covers for this line. <c>null</c> = absent; empty = every cover
    /// cleared.
    /// </summary>
    public IReadOnlyList<LineDeviceCover>? Covers { get; init; }

    /// <summary>
    /// Every identifier a device carries - IMEI and <b>serial</b> both - with
    /// their kinds. Never <c>null</c>: an absent list becomes an empty one.
    /// </summary>
    public IReadOnlyList<LineDeviceCode> Codes { get; init; }

    /// <summary>
    /// Deconstruct mirrors the constructor order, so changing one means changing the other; Codes
    /// comes out non-null here.
    /// </summary>
    public void Deconstruct(
        out string Code,
        out int? Condition,
        out int? BatteryHealthPercent,
        out int? BatteryCycleCount,
        out string? Note,
        out bool? CarrierLocked,
        out bool? PtaApproved,
        out bool? LocksCleared,
        out Money? MinimumPrice,
        out IReadOnlyList<LineDeviceCover>? Covers,
        out IReadOnlyList<LineDeviceCode> Codes)
    {
        Code = this.Code;
        Condition = this.Condition;
        BatteryHealthPercent = this.BatteryHealthPercent;
        BatteryCycleCount = this.BatteryCycleCount;
        Note = this.Note;
        CarrierLocked = this.CarrierLocked;
        PtaApproved = this.PtaApproved;
        LocksCleared = this.LocksCleared;
        MinimumPrice = this.MinimumPrice;
        Covers = this.Covers;
        Codes = this.Codes;
    }
}

/// <summary>
/// One of a device line's identifiers and what it <b>is</b>.
/// </summary>
public readonly record struct LineDeviceCode(string Code, int Kind);

/// <summary>
/// A named cover on a device line and the date it ends.
/// </summary>
public readonly record struct LineDeviceCover(string Name, DateOnly EndsOn);
