/*
 * Builds a read-only menu of label designs and legacy templates and answers which one a product,
 * category or promotion should print with. LabelDesignResolver.Snapshot reads the design, stock,
 * template and both category-assignment stores once and hands the results to
 * LabelDesignResolution. Every lookup afterwards works only on that captured data, so a store
 * change needs a new Snapshot before it is seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Presentation.Receipts;

/// <summary>Admin-owned designs matching the target stock, with obsolete templates disclosed.</summary>
[EditionFeature(Feature.LabelDesigner)]
public sealed class LabelDesignResolver
{
    private readonly ILabelDesignStore designs;
    private readonly ILabelStockStore stocks;
    private readonly ILabelDesignAssignmentStore designAssignments;
    private readonly ILabelTemplateStore templates;
    private readonly ILabelTemplateAssignmentStore templateAssignments;

    public LabelDesignResolver(ILabelDesignStore designs, ILabelStockStore stocks, ILabelDesignAssignmentStore designAssignments,
        ILabelTemplateStore templates, ILabelTemplateAssignmentStore templateAssignments)
    {
        ArgumentNullException.ThrowIfNull(designs);
        ArgumentNullException.ThrowIfNull(stocks);
        ArgumentNullException.ThrowIfNull(designAssignments);
        ArgumentNullException.ThrowIfNull(templates);
        ArgumentNullException.ThrowIfNull(templateAssignments);
        this.designs = designs;
        this.stocks = stocks;
        this.designAssignments = designAssignments;
        this.templates = templates;
        this.templateAssignments = templateAssignments;
    }

    /// <summary>The single immutable menu snapshot.</summary>
    public LabelDesignResolution Snapshot(Guid? chosenUid = null)
    {
        // Stored stocks are keyed by their code using ordinal, case-sensitive comparison; two
        // stored stocks with the same code make ToDictionary throw, so Snapshot fails.
        Dictionary<string, LabelStock> stocks = this.stocks.All().ToDictionary(stored => stored.Stock.Code, stored => stored.Stock, StringComparer.Ordinal);
        List<LabelRunDesign> available = new();
        foreach (LabelDesign design in designs.All().Where(each => each.IsActive))
        {
            // A stock from LabelStocks.Find wins over a stored stock with the same code; an active
            // design whose code matches neither is silently left out of the menu.
            LabelStock? stock = LabelStocks.Find(design.StockCode) ?? stocks.GetValueOrDefault(design.StockCode);
            if (stock is not null) available.Add(LabelRunDesign.ForDesign(design, stock));
        }
        // Templates need no stock and are appended after all designs, so designs always come first
        // in Available.
        foreach (LabelTemplate template in templates.All().Where(each => each.IsActive)) available.Add(LabelRunDesign.ForTemplate(template));
        return new LabelDesignResolution(available, designAssignments.All(), templateAssignments.All(), chosenUid);
    }
}

/// <summary>Immutable, renderer-independent answer for designer, grid previews and stock printing.</summary>
[EditionFeature(Feature.LabelDesigner)]
public sealed class LabelDesignResolution
{
    private readonly IReadOnlyDictionary<Guid, Guid> designByCategory, templateByCategory;
    private readonly Dictionary<Guid, LabelRunDesign> byUid;

    internal LabelDesignResolution(IReadOnlyList<LabelRunDesign> available, IReadOnlyDictionary<Guid, Guid> designByCategory,
        IReadOnlyDictionary<Guid, Guid> templateByCategory, Guid? chosenUid)
    {
        Available = available;
        this.designByCategory = designByCategory;
        this.templateByCategory = templateByCategory;
        // Two available entries sharing a Uid make ToDictionary throw.
        byUid = available.ToDictionary(each => each.Uid);
        // Chosen is null when no UID is given or when that UID is not among the available entries.
        Chosen = chosenUid is { } uid && byUid.TryGetValue(uid, out LabelRunDesign? value) ? value : null;

        PromotionDesign = available.FirstOrDefault(each => !each.IsOlderTemplate && each.Design.PresetCode == "design.promo");
        // Fallback order: first default design, then first default template, then first design,
        // then whatever is first, which can only be a template by then; it is null only when
        // nothing is available. Example: designs A and B with no default plus a default template T
        // gives T, because a default template outranks a non-default design.
        Default = available.FirstOrDefault(each => !each.IsOlderTemplate && each.Design.IsDefault)
            ?? available.FirstOrDefault(each => each.IsOlderTemplate && each.Template.IsDefault)
            ?? available.FirstOrDefault(each => !each.IsOlderTemplate) ?? (available.Count > 0 ? available[0] : null);
    }

    public IReadOnlyList<LabelRunDesign> Available { get; }
    public LabelRunDesign? Chosen { get; }
    public LabelRunDesign? Default { get; }
    public LabelRunDesign? PromotionDesign { get; }

    public LabelRunDesign? Find(Guid uid) => byUid.GetValueOrDefault(uid);

    /// <summary>Chosen design, or the promotion preset design; otherwise the shop default.</summary>
    public LabelRunDesign? ForPromotion() => Chosen ?? PromotionDesign ?? Default;

    /// <summary>Category designs win over legacy ones; a now-unknown UID safely falls back to the chosen or default design.</summary>
    public LabelRunDesign? For(Product product)
    {
        ArgumentNullException.ThrowIfNull(product);
        return For(product.CategoryUid);
    }

    public LabelRunDesign? For(Guid? categoryUid)
    {
        if (categoryUid is { } uid)
        {
            // A category's design assignment counts only while that UID is still available and
            // belongs to a design rather than a template.
            if (designByCategory.TryGetValue(uid, out Guid selectedUid) && byUid.TryGetValue(selectedUid, out LabelRunDesign? design) && !design.IsOlderTemplate) return design;
            // A template assignment counts only when its UID points to a legacy template, and it
            // is checked after the design assignment.
            if (templateByCategory.TryGetValue(uid, out Guid templateUid) && byUid.TryGetValue(templateUid, out LabelRunDesign? template) && template.IsOlderTemplate) return template;
        }
        // A null category, or assignments that no longer resolve, fall back to Chosen and then to
        // Default.
        return Chosen ?? Default;
    }
}
