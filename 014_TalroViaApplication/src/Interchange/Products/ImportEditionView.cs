using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// Which optional column groups this edition carries.
/// </summary>
[EditionFeature(Feature.Import)]
public readonly record struct ImportEditionView(
    bool Packs,
    bool Kitchen,
    bool Batches,
    bool Serials,
    bool Variants)
{
    /// <summary>The HQ view: a superset of every other edition's.</summary>
    public static ImportEditionView Everything => new(
        Packs: true,
        Kitchen: true,
        Batches: true,
        Serials: true,
        Variants: true);

    /// <summary>The shipped Basic tier's view.</summary>
    public static ImportEditionView Basic => new(
        Packs: true,
        Kitchen: false,
        Batches: true,
        Serials: true,
        Variants: true);

    /// <summary>No gated column at all — the ungated minimum the view must never fall below.</summary>
    public static ImportEditionView Minimal => new(
        Packs: false,
        Kitchen: false,
        Batches: false,
        Serials: false,
        Variants: false);

    /// <summary>The view an edition's entitlements grant.</summary>
    public static ImportEditionView FromEdition(Func<Feature, bool> has)
    {
        // Packs is granted to every edition regardless of entitlements; the other four groups each
        // follow one feature.
        ArgumentNullException.ThrowIfNull(has);
        // Kitchen follows KitchenPrinting and Batches follows PharmaceuticalLicence, so an edition
        // lacking either loses that whole column group.
        return new(
            Packs: true,
            Kitchen: has(Feature.KitchenPrinting),
            Batches: has(Feature.PharmaceuticalLicence),
            Serials: has(Feature.SerialNumbers),
            Variants: has(Feature.Variants));
    }

    /// <summary>Whether a column with <paramref name="gate"/> is available to this edition.</summary>
    public bool Allows(ImportColumnGate gate) => gate switch
    {
        ImportColumnGate.None => true,
        ImportColumnGate.Packs => Packs,
        ImportColumnGate.Kitchen => Kitchen,
        ImportColumnGate.Batches => Batches,
        ImportColumnGate.Serials => Serials,
        ImportColumnGate.Variants => Variants,
        _ => false
    };
}
