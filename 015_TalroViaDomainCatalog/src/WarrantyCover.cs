namespace TalroVia.Domain.Catalog;

/// <summary>
/// Each thing a device is covered for, with its own length, and when that length starts.
/// </summary>
public sealed record WarrantyCover(WarrantyCoverKind Kind, string Name, int Length, WarrantyUnit Unit, WarrantyStartRule StartRule)
{
    /// <summary>Who the cover is for; every device unless said otherwise.</summary>
    public WarrantyCoverFor For { get; init; } = WarrantyCoverFor.EveryDevice;

    /// <summary>
    /// The longest a cover may say, by unit — ten years, however it is written.
    /// </summary>
    public static int MaxLength(WarrantyUnit unit) => unit switch
    {
        WarrantyUnit.Day => 3650,
        WarrantyUnit.Month => 120,
        _ => 10,
    };

    /// <summary>The first problem found with this cover, or none.</summary>
    public WarrantyCoverProblem Check()
    {
        // Undefined enum values are reported before anything about the name or length.
        if (!Enum.IsDefined(Kind) || !Enum.IsDefined(Unit) || !Enum.IsDefined(StartRule) || !Enum.IsDefined(For))
        {
            return WarrantyCoverProblem.NotDefined;
        }

        // A null name counts as empty. The limits apply to the trimmed name, so "  TV  " has
        // length 2.
        var name = Name?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            return WarrantyCoverProblem.NameEmpty;
        }

        if (name.Length > MaxNameLength)
        {
            return WarrantyCoverProblem.NameTooLong;
        }

        // Zero and negative lengths are both rejected here.
        if (Length < 1)
        {
            return WarrantyCoverProblem.LengthNotPositive;
        }

        // The cap depends on the unit: 120 months passes but 121 is too long.
        return Length > MaxLength(Unit) ? WarrantyCoverProblem.LengthTooLong : WarrantyCoverProblem.None;
    }

    /// <summary>The longest a cover's trimmed name may be.</summary>
    public const int MaxNameLength = 60;

    /// <summary>The name a months-only number carries over for a cover that was never given one.</summary>
    public const string LegacyBrandName = "Brand warranty";

    /// <summary>
    /// One brand cover sold from the day of sale — what a months-only warranty number said a device was
    /// covered for, capped at the longest a month cover may say, and for new devices only when the item
    /// is serial-tracked.
    /// Empty when the number is missing or not positive.
    /// </summary>
    public static IReadOnlyList<WarrantyCover> FromLegacyMonths(int? months, bool serialTracked = false)
        => months is > 0
            ? [new WarrantyCover(
                WarrantyCoverKind.Brand, LegacyBrandName,
                Math.Min(months.Value, MaxLength(WarrantyUnit.Month)), WarrantyUnit.Month, WarrantyStartRule.FromSale)
              {
                  // Once serial-tracked, a legacy cover applies only to new devices. For example,
                  // 150 months is capped to 120.
                  For = serialTracked ? WarrantyCoverFor.NewDevices : WarrantyCoverFor.EveryDevice,
              }]
            : [];
}

/// <summary>What can be wrong with a cover.</summary>
public enum WarrantyCoverProblem
{
    None,
    NameEmpty,
    NameTooLong,
    LengthNotPositive,
    LengthTooLong,
    NotDefined,
}
