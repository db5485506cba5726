/*
 * Flattens bulk-edit values, changes and stock adjustments into records of primitives for saving a
 * draft, and rebuilds the values. BulkEditDraftValue.From splits money into scaled units, currency
 * code and decimals, splits quantity into scaled units, unit code and decimals, and casts the
 * enums to ints. ToValue reverses those splits. BulkEditDraftChange pairs a product, a column and
 * an optional qualifier with the flattened value. BulkEditDraftStock keeps stock amounts as scaled
 * integers with their unit.
 */
using System;
using TalroVia.Application.Interchange;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// Kind and State are stored as int casts of their enums, so renumbering those enums changes how
/// saved drafts read back; when rebuilding, missing currency decimals default to 2 and missing unit
/// decimals to 0.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditDraftValue(
    int Kind,
    string? Text = null,
    long? MoneyScaled = null,
    string? Currency = null,
    int? CurrencyDecimals = null,
    long? QuantityScaled = null,
    string? Unit = null,
    int? UnitDecimals = null,
    Guid? Reference = null,
    string? Code = null,
    bool? Flag = null,
    int? State = null,
    decimal? Percent = null)
{
    /// <summary>
    /// A null Money yields three null money fields; a quantity that is null or not specified saves
    /// as three nulls, so ToValue returns a null Quantity for it.
    /// </summary>
    public static BulkEditDraftValue From(BulkEditValue value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new BulkEditDraftValue(
            (int)value.Kind,
            value.Text,
            value.Money?.ScaledUnits,
            value.Money?.Currency.Code,
            value.Money?.Currency.DecimalPlaces,
            value.Quantity is { IsSpecified: true } q ? q.ScaledUnits : null,
            value.Quantity is { IsSpecified: true } q2 ? q2.Unit.Code : null,
            value.Quantity is { IsSpecified: true } q3 ? q3.Unit.DecimalPlaces : null,
            value.Reference,
            value.Code,
            value.Flag,
            value.State is { } s ? (int)s : null,
            value.Percent);
    }

    /// <summary>
    /// The value a saved draft holds, rebuilt from its primitives: money in its currency and
    /// quantity in its unit, each only where the draft kept its scaled units.
    /// </summary>
    public BulkEditValue ToValue() => new()
    {
        Kind = (BulkEditValueKind)Kind,
        Text = Text,
        Money = MoneyScaled is { } scaled && Currency is { } code
            ? TalroVia.Core.Monetary.Money.FromScaledUnits(scaled,
                TalroVia.Core.Monetary.Currency.Create(code, CurrencyDecimals ?? 2))
            : null,
        Quantity = QuantityScaled is { } units && Unit is { } unit
            ? TalroVia.Core.Quantities.Quantity.FromScaledUnits(units,
                TalroVia.Core.Quantities.Unit.CreateBase(unit, UnitDecimals ?? 0))
            : null,
        Reference = Reference,
        Code = Code,
        Flag = Flag,
        State = State is { } state ? (ProductState)state : null,
        Percent = Percent,
    };
}

/// <summary>
/// Column is stored as an int, and After holds the flattened value rather than a BulkEditValue, so
/// the change is made of primitives only.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditDraftChange(
    Guid Product,
    int Column,
    Guid? Qualifier,
    BulkEditDraftValue After,
    bool Filled = false);

/// <summary>
/// Both amounts are scaled integers stored with the unit code and its decimal places, the same
/// split BulkEditDraftValue uses for quantities, and Reason is stored as an int.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditDraftStock(
    Guid Product,
    Guid? Batch,
    long LoadedScaled,
    long DeltaScaled,
    string Unit,
    int UnitDecimals,
    int Reason);
