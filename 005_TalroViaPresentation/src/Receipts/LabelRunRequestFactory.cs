using TalroVia.Core.Editions;
using TalroVia.Application.Printing;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// Bouwt etikettenverzoeken voor alle document-soorten. Het enige ontwerp staat in
/// <see cref="LabelDesignResolution"/>; hier volgt uit een product en een ontwerp
/// het verzoek dat de pipeline uitbouwt.
/// </summary>
[EditionFeature(Feature.LabelsOnPaper)]
public sealed class LabelRunRequestFactory
{
    private readonly LabelSubjectBuilder subjects;
    private readonly Func<Guid, Product?> products;
    private readonly Func<Guid, Batch?> batches;

    /// <summary>Stelt de bouwer samen.</summary>
    public LabelRunRequestFactory(
        LabelSubjectBuilder subjects,
        LabelDesignResolution designs,
        Func<Guid, Product?> products,
        Func<Guid, Batch?> batches)
    {
        // All four dependencies are checked up front so a missing one fails at construction, not
        // on the first print.
        ArgumentNullException.ThrowIfNull(subjects);
        ArgumentNullException.ThrowIfNull(designs);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(batches);
        this.subjects = subjects;
        Designs = designs;
        this.products = products;
        this.batches = batches;
    }

    /// <summary>Het ontwerp waaruit elke aanroep put.</summary>
    public LabelDesignResolution Designs { get; }

    /// <summary>Bouwt het verzoek voor één product, of geen bij <c>null</c>.</summary>
    public DesignedLabelRequest? Create(Product product, Batch? batch, int copies, LabelLevel? level = null, LinePromotion? promotion = null, LabelDevice? device = null, LabelWeighedInput? weighed = null)
    {
        ArgumentNullException.ThrowIfNull(product);
        // A promotion line always takes the promotion design, whatever the product's own design; a
        // null design means no label is made for this product.
        var run = promotion is null ? Designs.For(product) : Designs.ForPromotion();
        if (run is null)
        {
            return null;
        }

        // The weighed input only reaches the subject for a weighed-label format; for any other
        // format it is dropped even when given. Size attribute and name mode come from the
        // design's choices, defaulting to normal naming without a design.
        var subject = subjects.Build(product, batch, null, level is null ? null : subjects.Refresh(product, level), promotion, device, run.Design?.Choices.SizeAttributeUid, nameMode: run.Design?.Choices.NameMode ?? LabelNameMode.FullName, weighed: run.Design?.Format == LabelFormat.WeighedItem ? weighed : null);
        return new DesignedLabelRequest(subject, run, copies);
    }

    /// <summary>Zet de verpakkingen van deze producten vast, ín volgorde.
    /// <see cref="Create(Product, Batch?, int, LabelLevel?, LinePromotion?, LabelDevice?, LabelWeighedInput?)"/> vraagt daarna alleen nog tegen geheugen.</summary>
    public void Prefetch(IEnumerable<Guid> productUids) => subjects.Prefetch(productUids);

    /// <summary>Niveaus van het product, ingelezen voor een blad met meer rijen op volgorde.</summary>
    public IReadOnlyList<LabelLevel> LevelsOf(Product product) => subjects.LevelsOf(product);

    /// <summary>Het niveau bij de verpakking, via hetzelfde geheugen als <see cref="Create(Product, Batch?, int, LabelLevel?, LinePromotion?, LabelDevice?, LabelWeighedInput?)"/>.</summary>
    public LabelLevel? ResolveLevel(Product product, Guid packUid) => subjects.Resolve(product, packUid);

    /// <summary>Bouwt de etiketregels van ontvangsten en spontane drukjes.</summary>
    public IReadOnlyList<DesignedLabelRequest> Create(IReadOnlyList<LabelRunSourceLine> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var requests = new List<DesignedLabelRequest>(lines.Count);
        // Prefetching all product identifiers in line order first lets each later Resolve and
        // Build in the loop answer from memory instead of one lookup per line.
        subjects.Prefetch(lines.Select(line => line.ProductUid));
        foreach (var line in lines)
        {
            var product = products(line.ProductUid);
            // Missing or inactive products are skipped silently, so the result can hold fewer
            // requests than there are lines.
            if (product is null || product.State != ProductState.Active)
            {
                continue;
            }

            // An empty batch or pack identifier means "none", not a lookup for the empty value.
            var batch = line.BatchUid == Guid.Empty ? null : batches(line.BatchUid);
            var level = line.PackUid == Guid.Empty ? null : subjects.Resolve(product, line.PackUid);
            // Lines whose product has no design return null and are left out as well.
            if (Create(product, batch, line.Copies, level, line.Promotion, line.Device) is { } request)
            {
                requests.Add(request);
            }
        }

        return requests;
    }
}
