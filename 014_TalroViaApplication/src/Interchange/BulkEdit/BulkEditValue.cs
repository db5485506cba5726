using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>One bounded value an edit writes — exactly one member is meaningful, by <see cref="Kind"/>. Value-equality, so a test compares a change exactly. A null member reads as a cleared column.</summary>
[EditionFeature(Feature.BulkEdits)]
public sealed record BulkEditValue
{
    /// <summary>Which member is meaningful.</summary>
    public BulkEditValueKind Kind { get; init; }

    /// <summary>Name, alias, description.</summary>
    public string? Text { get; init; }

    /// <summary>Price, cost, tax or discount amount.</summary>
    public Money? Money { get; init; }

    /// <summary>A quantity.</summary>
    public Quantity? Quantity { get; init; }

    /// <summary>Category, enterprise, VAT-case table.</summary>
    public Guid? Reference { get; init; }

    /// <summary>Barcode, original code, UPC override.</summary>
    public string? Code { get; init; }

    /// <summary>A boolean column.</summary>
    public bool? Flag { get; init; }

    /// <summary>Draft, approved or retired.</summary>
    public ProductState? State { get; init; }

    /// <summary>A percentage column.</summary>
    public decimal? Percent { get; init; }

    /// <summary>Whether the meaningful member holds nothing.</summary>
    public bool IsEmpty => Kind switch
    {
        BulkEditValueKind.Text => string.IsNullOrEmpty(Text),
        BulkEditValueKind.Money => Money is null,
        BulkEditValueKind.Quantity => Quantity is null,
        BulkEditValueKind.Reference => Reference is null,
        BulkEditValueKind.Code => string.IsNullOrEmpty(Code),
        BulkEditValueKind.Flag => Flag is null,
        BulkEditValueKind.State => State is null,
        BulkEditValueKind.Percent => Percent is null,
        _ => true,
    };

    /// <summary>Text.</summary>
    public static BulkEditValue OfText(string? text) =>
        new() { Kind = BulkEditValueKind.Text, Text = text };

    /// <summary>Money.</summary>
    public static BulkEditValue OfMoney(Money? money) =>
        new() { Kind = BulkEditValueKind.Money, Money = money };

    /// <summary>A quantity.</summary>
    public static BulkEditValue OfQuantity(Quantity? quantity) =>
        new() { Kind = BulkEditValueKind.Quantity, Quantity = quantity };

    /// <summary>A referenced row, or null to clear.</summary>
    public static BulkEditValue OfReference(Guid? uid) =>
        new() { Kind = BulkEditValueKind.Reference, Reference = uid };

    /// <summary>A code, or null to clear.</summary>
    public static BulkEditValue OfCode(string? code) =>
        new() { Kind = BulkEditValueKind.Code, Code = code };

    /// <summary>A flag.</summary>
    public static BulkEditValue OfFlag(bool flag) =>
        new() { Kind = BulkEditValueKind.Flag, Flag = flag };

    /// <summary>A state.</summary>
    public static BulkEditValue OfState(ProductState state) =>
        new() { Kind = BulkEditValueKind.State, State = state };

    /// <summary>A percentage.</summary>
    public static BulkEditValue OfPercent(decimal? percent) =>
        new() { Kind = BulkEditValueKind.Percent, Percent = percent };
}
