using System.Globalization;
using System.Linq;
using TalroVia.Domain.Tax;

namespace TalroVia.Application.Tax;

/// <summary>
/// One per-receipt sales tax built from a percentage -- the model the Settings &gt; Tax shortcut
/// assumes.
///
/// THE RULE. At most ONE plain group is found per percentage between 0 and 100. The 0% group is the
/// not-taxed exemption group. A positive percentage is a group holding one plain percentage
/// component on the net amount.
/// </summary>
public static class SalesTaxRates
{
    /// <summary>The decimal places a percentage is allowed: 4.75% is a value a rate field has
    /// always accepted.</summary>
    public const int MaximumDecimalPlaces = 2;

    /// <summary>
    /// A number the screen can mean: zero or positive, no more than 100, and no more decimal places
    /// than <see cref="MaximumDecimalPlaces"/>.
    /// </summary>
    public static bool IsValidPercent(decimal percent) =>
        percent >= 0m
        && percent <= 100m
        && decimal.Round(percent, MaximumDecimalPlaces, MidpointRounding.ToZero) == percent;

    /// <summary>
    /// A percentage's tax code: "SALES-" followed by its spelling with the decimal point written as
    /// "p", so 4.75 becomes "SALES-4p75".
    /// </summary>
    public static string CodeFor(decimal percent) => "SALES-" + Spell(percent).Replace('.', 'p');

    /// <summary>The name the user sees for a percentage's group.</summary>
    public static string NameFor(decimal percent) => "Sales tax " + Spell(percent) + " %";

    /// <summary>
    /// The percentage a stored group charges at an instant -- null when any of its active components
    /// cannot be computed. A group of another treatment than a percentage group charges 0 and counts
    /// as plain. Only components that apply at the instant add to the percentage; the group is plain
    /// when it has exactly one active component, that component is a plain percentage and it applies.
    /// </summary>
    public static SalesTaxRate? RateOf(TaxGroup group, long instantUtc)
    {
        ArgumentNullException.ThrowIfNull(group);

        // Any treatment other than Standard charges 0 and counts as plain, whatever its
        // components say.
        if (group.Treatment != TaxTreatment.Standard)
        {
            return new SalesTaxRate(0m, IsPlain: true);
        }

        // Inactive components are ignored entirely. They neither add to the rate nor count toward
        // plainness.
        var active = group.Components.Where(component => component.IsActive).ToList();

        // One uncomputable active component voids the whole rate, even if it does not apply at the
        // instant.
        if (active.Any(component => !component.IsComputable))
        {
            return null;
        }

        var percent = 0m;

        foreach (var component in active)
        {
            // A component outside its validity window adds nothing, but it still counts as active
            // in the plainness test below.
            if (!component.AppliesAt(instantUtc))
            {
                continue;
            }

            // The fraction is scaled to a percentage. Example: 0.0475 gives 4.75.
            percent += component.Rate.ToFraction() * 100m;
        }

        // Plain needs exactly one active component. Two components summing to 4.75 give Percent
        // 4.75 with IsPlain false, so such a group is never adopted.
        var plain = active.Count == 1
            && IsPlainComponent(active[0])
            && active[0].AppliesAt(instantUtc);

        return new SalesTaxRate(percent, plain);
    }

    /// <summary>
    /// The group standing for exactly this percentage, among those that are adoptable.
    ///
    /// The 0% group is an not-taxed one; a positive percentage's group is a percentage group whose
    /// plain rate equals the percentage. Among several matches the one with the lowest code (ordinal)
    /// wins. Null for an invalid percentage or when nothing matches.
    /// </summary>
    public static Guid? FindPlainGroup(IReadOnlyList<TaxGroup> groups, decimal percent, long instantUtc)
    {
        ArgumentNullException.ThrowIfNull(groups);
        // An invalid percentage matches nothing, so no group is returned for it.
        if (!IsValidPercent(percent)) { return null; }

        var candidates = groups.Where(group => group.IsAdoptable);

        // For 0% no rate is computed; any adoptable not-taxed group qualifies. A positive rate
        // is compared exactly, so 4.75 does not match 4.750001.
        candidates = percent == 0m
            ? candidates.Where(group => group.Treatment == TaxTreatment.NotTaxed)
            : candidates.Where(group => group.Treatment == TaxTreatment.Standard
                && RateOf(group, instantUtc) is { IsPlain: true, Percent: var p } && p == percent);

        // Ordering by code makes the choice repeatable when several groups charge the same rate.
        return candidates.OrderBy(group => group.Code, StringComparer.Ordinal).FirstOrDefault()?.Uid;
    }

    /// <summary>
    /// These are the exact settings the shortcut writes. A component differing in base or condition
    /// is not plain even at the same rate.
    /// </summary>
    private static bool IsPlainComponent(TaxComponent component) =>
        component.RateType == TaxRateType.Percentage
        && component.CalculationBase == TaxCalculationBase.NetValue
        && component.Condition == TaxComponentCondition.Always;

    /// <summary>Round-trip spelling, no grouping: the string is also the tail of the code.</summary>
    private static string Spell(decimal percent) =>
        percent.ToString("0.##", CultureInfo.InvariantCulture);
}

/// <summary>What a stored group charges, reduced to the terms the screen speaks.</summary>
/// <param name="Percent">The percentage the group charges; 0 for a group that is not a percentage group.</param>
/// <param name="IsPlain">True when the group is one plain percentage component on the net amount,
/// the shape <see cref="SalesTaxRates.CodeFor"/> is used to create.</param>
public readonly record struct SalesTaxRate(decimal Percent, bool IsPlain);
