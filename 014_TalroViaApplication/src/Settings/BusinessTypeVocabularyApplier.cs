using TalroVia.Core.Editions;

using TalroVia.Application.Catalog;
using TalroVia.Application.Security;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Settings;

/// <summary>
/// Writes a business type's attribute axes through the store's own save operation, so seeding one does not
/// grow a second adjunction of the variant vocabulary.
/// </summary>
/// <remarks>
/// <para>
/// The defaulting rule: the axes a type defaults to become rows; nothing the merchant already has is
/// <i>overwritten</i> — an axis that already holds values keeps them. The one thing that IS changed: a
/// matching axis with <b>no live values</b> gets the FULL seed.
/// </para>
/// <para>
/// Saving the axis and its values INLINE: one pass, and an interrupted run leaves the axis in place with its
/// values to be seeded on the retry.
/// </para>
/// </remarks>
/// <param name="variants">Reads what is already sold, and detects which axes exist.</param>
/// <param name="save">
/// The create-or-rename rule. Reusing it is the whole point: an axis this creates is identical to one a
/// merchant added by hand, and <see cref="CatalogEditVerdict.SkuTaken"/> is the defaulting rule — the axis
/// exists already and so <b>keeps its values</b>.
/// </param>
/// <param name="saveValue">
/// The value rule. Optional only so a caller that seeds axes alone still compiles: without it a seeded axis
/// stays empty.
/// </param>
/// <param name="has">
/// The SEAT's right to vary a product. NULL falls back to <see cref="EditionFeatures.Has"/>. The vocabulary is
/// OFFERED only when it is true.
/// </param>
[EditionFeature(Feature.ProductVariants)]
public sealed class BusinessTypeVocabularyApplier( IVariantStore variants, SaveAttributeOperation save, SaveAttributeValueOperation? saveValue = null, Func<Feature, bool>? has = null) : IBusinessTypeVocabulary {
    /// <summary>
    /// The store and the save operation are required, while the value save and the feature check
    /// are optional and fall back as described on the class.
    /// </summary>
    private readonly IVariantStore variants = variants ?? throw new ArgumentNullException( nameof(variants) );
    private readonly SaveAttributeOperation save = save ?? throw new ArgumentNullException( nameof(save) );
    private readonly SaveAttributeValueOperation? saveValue = saveValue;
    private readonly Func<Feature, bool> has = has ?? EditionFeatures.Has;

    public async Task<VocabularyOutcome> ApplyAsync( UserActor actor, BusinessType type, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull( actor );
        // This is the same gated lookup the other callers use, so seeding and offering cannot
        // disagree about which axes a type has.
        var wanted = BusinessTypeVocabulary.For( type, has );
        if (wanted.Count == 0) {
            // No axes for this type, or the seat may not vary a product.
            return VocabularyOutcome.Nothing;
        }

        var seeded = new List<string>(wanted.Count);
        var already = new List<string>(wanted.Count);
        var valuesSeeded = 0;
        for (var order = 0; order < wanted.Count; order++) {
            var each = wanted[ order ];
            // The lookup is by code, not by name, so an axis the merchant renamed still counts as
            // existing and is never created twice.
            if (variants.FindAttributeByCode( each.Code ) is { } existing ) {
                already.Add( each.Name );

                // A matching axis with NO live values still gets the seed; one that holds values is left alone.
                var added = await SeedValuesAsync( actor, existing.Uid, each, cancellationToken ).ConfigureAwait(false);
                // An existing axis is counted in already but can still have values added, when it
                // has none that are live.
                valuesSeeded += added.count;
                if (!added.applied) {
                    // The first refused write stops the whole run, and the partial lists show how
                    // far it got; running again picks up from that point, because finished axes
                    // are then found by code.
                    return new VocabularyOutcome( seeded, already, false, valuesSeeded );
                }

                continue;
            }

            var attribute = new ProductAttribute {
                Uid = Guid.Empty, // this row does not exist yet; a stale uid is refused, not saved on top of.
                Name = each.Name,
                Code = each.Code,

                // Display order is the POSITION in this type's list.
                DisplayOrder = order,
            };
            // A Guid.Empty uid asks the save operation to create the row; the operation that does
            // this is the same one a hand-made axis goes through.
            var outcome = await save.InvokeAsync( actor, attribute, cancellationToken ).ConfigureAwait(false);

            // Executed is the guard's verdict, whether the actor was allowed the write at all. It
            // is separate from the catalogue verdict checked below.
            if (outcome.Verdict is not GuardVerdict.Executed) {
                return new VocabularyOutcome( seeded, already, false, valuesSeeded );
            }

            // SkuTaken is NOT a failure here: the axis already exists. Re-running the wizard over a shop
            // that set the same code up differently must seed what is missing, not stop.
            if (outcome.Result.Verdict is CatalogEditVerdict.SkuTaken) {
                already.Add( each.Name );
                continue;
            }

            // Any catalogue verdict other than Applied or SkuTaken skips this axis without failing
            // the run, and the axis is listed neither as seeded nor as already present.
            if (outcome.Result.Verdict is not CatalogEditVerdict.Applied) {
                continue;
            }

            seeded.Add( each.Name );

            // SAME PASS. The axis was created empty, so its values are seeded right away.
            var seedingValues = await SeedValuesAsync( actor, outcome.Result.ProductUid, each, cancellationToken ).ConfigureAwait(false);
            var (seededCount, stillApplied) = seedingValues;
            valuesSeeded += seededCount;
            if (!stillApplied) {
                return new VocabularyOutcome( seeded, already, false, valuesSeeded );
            }
        }

        // Complete is true only when every axis was seeded, found, or skipped without the guard
        // refusing a write.
        return new VocabularyOutcome( seeded, already, true, valuesSeeded );
    }

    /// <summary>
    /// Seeds the full built-in value set onto a business-type axis — but ONLY when that axis holds no values
    /// and the vocabulary defines some, so existing merchants are untouched and a re-run is a gap-fill, not a
    /// clobber.
    /// </summary>
    /// <returns>
    /// The values actually written, and <c>false</c> when a write was not executed — the caller folds that
    /// into its own outcome.
    /// </returns>
    private async Task<(int count, bool applied)> SeedValuesAsync(
        UserActor actor,
        Guid attributeUid,
        VocabularySeed seed,
        CancellationToken cancellationToken) {
        // With no value save operation, or with a null or empty seed list, there is nothing to
        // write, and this counts as success, not as a refusal.
        if (saveValue is null || seed.Values is not { Count: > 0 } values) {
            return ( 0, true );
        }

        // An axis that already holds values is the merchant's and is left as it is.
        if (variants.Values( attributeUid, true ).Count > 0) {
            return ( 0, true );
        }

        var created = 0;
        for (var order = 0; order < values.Count; order++) {
            // DisplayOrder is the value's position in the seed list, so the order a till shows
            // follows the order of the table.
            var fromOutcome = await saveValue.InvokeAsync(
                        actor,
                        new ProductAttributeValue {
                            Uid = Guid.Empty,
                            AttributeUid = attributeUid,
                            Name = values[ order ].Name,
                            Code = values[ order ].Code,
                            LabelCode = values[ order ].SeededLabelCode,
                            DisplayOrder = order,
                        },
                        cancellationToken )
                    .ConfigureAwait(false);

            // A refusal stops the seeding; the values already written stay.
            if (fromOutcome.Verdict != GuardVerdict.Executed) {
                return ( created, false );
            }

            // A write the guard executed but the catalogue did not apply, for example a duplicate,
            // is not counted but does not stop the run either.
            if (fromOutcome.Result.Verdict is CatalogEditVerdict.Applied) {
                created++;
            }
        }

        return ( created, true );
    }
}
