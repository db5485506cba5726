using System;

namespace TalroVia.Domain.Catalog;

/// <summary>
/// A product axis, such as Size or Colour.
/// </summary>
public sealed record ProductAttribute
{
    /// <summary>Globally unique identifier.</summary>
    public required Guid Uid { get; init; }

    /// <summary>Reporting-language name, such as Size.</summary>
    public required string Name { get; init; }

    /// <summary>Urdu name for bilingual interfaces; empty when the axis has not been translated yet.</summary>
    public string NameUrdu { get; init; } = string.Empty;

    /// <summary>Language-neutral attribute code.</summary>
    public required string Code { get; init; }

    /// <summary>Order in which the axis is shown.</summary>
    public int DisplayOrder { get; init; }

    /// <summary>The axis's state; active by default.</summary>
    public ProductState State { get; init; } = ProductState.Active;
}
