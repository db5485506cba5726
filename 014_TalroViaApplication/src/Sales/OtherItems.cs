using System;

namespace TalroVia.Application.Sales;

/// <summary>
/// The product the quick "Other" line is sold as.
/// </summary>
public static class OtherItems
{
    /// <summary>
    /// The product uid of the row the quick "Other" line is sold as: <see cref="Guid.Empty"/>.
    /// </summary>
    public static Guid ProductUid => Guid.Empty;

    /// <summary>
    /// A non-empty stand-in for <see cref="ProductUid"/>.
    /// </summary>
    public static Guid ReportKey { get; } = new("ffffffff-ffff-ffff-ffff-ffffffffffff");

    /// <summary>Whether a product uid belongs to the quick "Other" row.</summary>
    public static bool Is(Guid productUid) => productUid == ProductUid;
}
