using System;

namespace TalroVia.Domain.Catalog;

/// <summary>
/// A value a product attribute can take, such as red or Medium.
/// </summary>
public sealed record ProductAttributeValue
{
    /// <summary>Globally unique identifier.</summary>
    public required Guid Uid { get; init; }

    /// <summary>The axis this value belongs to.</summary>
    public required Guid AttributeUid { get; init; }

    /// <summary>Reporting-language name.</summary>
    public required string Name { get; init; }

    /// <summary>Urdu name for bilingual interfaces; may be empty.</summary>
    public string NameUrdu { get; init; } = string.Empty;

    /// <summary>Language-neutral code.</summary>
    public required string Code { get; init; }

    /// <summary>Colour label code, such as red; empty for values that carry none.</summary>
    public string LabelCode { get; init; } = string.Empty;

    /// <summary>Order within the axis.</summary>
    public int DisplayOrder { get; init; }

    /// <summary>The value's state; active by default.</summary>
    public ProductState State { get; init; } = ProductState.Active;
}
