using TalroVia.Application.Catalog;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Features.Variants;

/// <summary>Runs the product dialog's "create variants" hand-off through <see cref="GenerateVariantsOperation"/>, acting as the user the actor source
/// provides, so the operation's guard decides authority. A permission refusal lands in the outcome as <see cref="QuickVariantsVerdict.NotAllowed"/>,
/// an SKU collision as <see cref="QuickVariantsVerdict.SkuTaken"/> with the first colliding SKU and the product holding it.</summary>
[EditionFeature(Feature.ProductVariants)]
public sealed class QuickProductVariantsMaker : IQuickProductVariants
{
    private readonly IVariantStore variants;
    private readonly GenerateVariantsOperation generate;
    private readonly IActorSource actors;

    /// <summary>Initialises a new instance of the <see cref="QuickProductVariantsMaker"/> class.</summary>
    /// <param name="variants">The store the attributes and their values are read from.</param>
    /// <param name="generate">The variant generation operation.</param>
    /// <param name="actors">The source of the acting user.</param>
    public QuickProductVariantsMaker(IVariantStore variants, GenerateVariantsOperation generate, IActorSource actors)
    {
        ArgumentNullException.ThrowIfNull(variants);
        ArgumentNullException.ThrowIfNull(generate);
        ArgumentNullException.ThrowIfNull(actors);
        this.variants = variants;
        this.generate = generate;
        this.actors = actors;
    }

    /// <inheritdoc />
    public IReadOnlyList<QuickVariantAxis> Attributes() =>
    [
        .. variants.Attributes(includeArchived: false)
            .Select(attribute => new QuickVariantAxis(attribute, variants.Values(attribute.Uid, includeArchived: false)))
            .Where(static each => each.Values.Count > 0),
    ];

    /// <inheritdoc />
    public async Task<QuickVariantsOutcome> MakeAsync(Guid parentUid, IReadOnlyList<AttributeChoice> chosen, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(chosen);
        // Acting as the user from the actor source lets the operation's own guard apply that
        // user's permissions and locks.
        GuardedOutcome<VariantOutcome> outcome = await generate.InvokeAsync(
            actors.BeginActionAs(),
            new GenerateVariantsRequest(parentUid, chosen, Array.Empty<IReadOnlyList<VariantCoordinate>>(), VariantSkuPattern.Default),
            cancellationToken).ConfigureAwait(false);

        // A permission refusal is reported apart from other guard outcomes so the dialog can say
        // the user may not do this.
        if (outcome.Verdict is GuardVerdict.PermissionDenied)
        {
            return new QuickVariantsOutcome(QuickVariantsVerdict.NotAllowed, 0, string.Empty, string.Empty);
        }

        // Every other guard verdict that did not run the operation collapses into Failed with no
        // detail.
        if (outcome.Verdict is not GuardVerdict.Executed)
        {
            return new QuickVariantsOutcome(QuickVariantsVerdict.Failed, 0, string.Empty, string.Empty);
        }

        VariantOutcome made = outcome.Result;
        // A SkuTaken verdict with an empty collision list falls through and is reported as Failed.
        if (made.Verdict is CatalogEditVerdict.SkuTaken && made.CollidingSkus.Count > 0)
        {
            return new QuickVariantsOutcome(QuickVariantsVerdict.SkuTaken, 0, made.CollidingSkus[0].Sku, made.CollidingSkus[0].HeldByName);
        }

        // Applied with zero variants created counts as Failed, not Made.
        return made.Verdict is CatalogEditVerdict.Applied && made.Created > 0
            ? new QuickVariantsOutcome(QuickVariantsVerdict.Made, made.Created, string.Empty, string.Empty)
            : new QuickVariantsOutcome(QuickVariantsVerdict.Failed, 0, string.Empty, string.Empty);
    }
}
