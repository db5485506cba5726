using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Sales;

/// <summary>
/// A return line, referring to the original sale line it returns.
/// </summary>
public sealed record ReturnLine(
    /// <summary>Identifier of this return line.</summary>
    Guid Uid,
    /// <summary>Line position on the return.</summary>
    int LineNo,
    /// <summary>The prior invoice line being returned, by object handle (uid).</summary>
    Guid SaleLineUid,
    /// <summary>The returned product, by object handle (uid).</summary>
    Guid ProductUid,
    /// <summary>Display name of the product.</summary>
    string ProductName,
    /// <summary>Returned quantity.</summary>
    Quantity Quantity,
    /// <summary>Unit price carried from the original sold line.</summary>
    Money UnitPrice,
    /// <summary>Discount carried from the original sold line.</summary>
    Money Discount,
    /// <summary>Tax carried from the original sold line.</summary>
    Money Tax,
    /// <summary>Net carried from the original sold line.</summary>
    Money Net,
    /// <summary>Gross carried from the original sold line.</summary>
    Money Gross,
    /// <summary>Whether the stock was restocked.</summary>
    bool Restocked,
    /// <summary>Return-to-stock condition. Default Sellable.</summary>
    ReturnDisposition Disposition = ReturnDisposition.Sellable,
    /// <summary>Optional explicit destination location.</summary>
    Guid DestinationLocationUid = default)
{
    /// <summary>Per-line reason; empty allowed.</summary>
    public string Reason { get; init; } = string.Empty;

    /// <summary>True when the returned line was an in-pack item.</summary>
    public bool InPack { get; init; }

    /// <summary>Optional price cap for the unit price.</summary>
    public Money? PriceCap { get; init; }

    /// <summary>Tax-group identity; empty Guid when none.</summary>
    public Guid TaxGroupUid { get; init; }

    /// <summary>
    /// Tax rate in basis points, where one basis point is a hundredth of a percent; for example
    /// 2000 means 20%.
    /// </summary>
    public int TaxRateBasisPoints { get; init; }

    /// <summary>
    /// Optional tax amount kept beside the carried Tax; null when none is set.
    /// </summary>
    public Money? IndicativeTax { get; init; }

    /// <summary>
    /// Optional batch handle (uid); null when the line names no batch.
    /// </summary>
    public Guid? BatchUid { get; init; }

    /// <summary>Size of the line's unit.</summary>
    public long UnitFactor { get; init; }
}
