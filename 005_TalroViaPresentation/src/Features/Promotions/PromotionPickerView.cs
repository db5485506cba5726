using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Promotions;

/// <summary>Id/ParentId category row for a promotion rule picker.</summary>
[EditionFeature(Feature.Promotions)]
public sealed record PromotionCategory(Guid Uid, Guid? ParentUid, string Name);

/// <summary>Id/Name row for brand and supplier promotion pickers.</summary>
[EditionFeature(Feature.Promotions)]
public sealed record PromotionNamed(Guid Uid, string Name);

/// <summary>An item variant value for a promotion scope: "Size = M". The attribute is
/// carried so the picker can group values under their attribute heading.</summary>
[EditionFeature(Feature.Promotions)]
public sealed record PromotionVariantValue(Guid Uid, Guid AttributeUid, string AttributeName, string Name);

/// <summary>The read-only data a promotion rule picker offers: the scope hierarchies and
/// device-sales eligibility.</summary>
[EditionFeature(Feature.Promotions)]
public interface IPromotionSources
{
    /// <summary>Every item category, with its parent for hierarchy display.</summary>
    IReadOnlyList<PromotionCategory> Categories();

    /// <summary>Every item brand — the picker's <b>Brand</b> mode options.</summary>
    IReadOnlyList<PromotionNamed> Brands();

    /// <summary>Every supplier — the picker's <b>Supplier</b> mode options.</summary>
    IReadOnlyList<PromotionNamed> Suppliers();

    /// <summary>Every storage location — the picker's <b>Location</b> mode options.</summary>
    IReadOnlyList<PromotionNamed> Locations() => Array.Empty<PromotionNamed>();

    /// <summary>Every item variant value — the picker's <b>Variant</b> mode options.</summary>
    IReadOnlyList<PromotionVariantValue> VariantValues() => Array.Empty<PromotionVariantValue>();

    /// <summary>Whether the company sells devices — the gate for device scopes and stock.</summary>
    bool SellsDevices() => false;
}
