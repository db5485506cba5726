/*
 * Turns a typed net weight and a price per kilogram into a scale label's price and barcode, or
 * into a refusal naming the first failed check. Checks run in order: weight, kilogram unit, price,
 * an active valid layout, one embedding weight or price, an own barcode fitting the item code, and
 * a value that fits. The price is worked out before the item-code check, so that refusal still
 * carries it. The barcode fills a zero-filled digit array with prefix, item code and padded value.
 */
using System.Globalization;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Printing;

/// <summary>
/// Plans a scale label for a weighed pack: the price of the weight at the price per kilogram, and the barcode the
/// shop's scale layout reads back (prefix, the product's item code, the weight or the price, the check digit), or the
/// one problem that keeps it from printing.
/// </summary>
[EditionFeature(Feature.LabelDesigner)]
public static class WeighedLabelPlanner
{
    private const string Kilogram = "kilogram";

    public static WeighedLabel Plan(WeighedLabelRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        LabelWeighedInput typed = request.Typed;
        // Only a positive day count gives a best-before date; zero or less leaves it null.
        DateOnly? bestBefore = typed.BestBeforeDays > 0 ? typed.PackedOn.AddDays(typed.BestBeforeDays) : null;
        WeighedLabel Refused(WeighedLabelProblem problem, Money? price = null, int digits = 0) =>
            new(problem, typed.NetWeightKg, request.PricePerKg, price, string.Empty, default, typed.PackedOn, bestBefore, Digits: digits);

        if (typed.NetWeightKg <= 0m) return Refused(WeighedLabelProblem.NoWeight);
        if (request.Unit is not { Code: Kilogram }) return Refused(WeighedLabelProblem.NotSoldByKilogram);
        if (request.PricePerKg is not { } perKg) return Refused(WeighedLabelProblem.NoPrice);

        List<BarcodeTemplate> layouts = request.Templates.Where(template => template.IsActive && template.Validate()).ToList();
        if (layouts.Count == 0) return Refused(WeighedLabelProblem.NoScaleLayout);
        // The first qualifying layout in the request's template order is used.
        BarcodeTemplate? layout = layouts.FirstOrDefault(template => template.EmbeddedKind is EmbeddedDataKind.Weight or EmbeddedDataKind.Price);
        if (layout is null) return Refused(WeighedLabelProblem.LayoutCannotCarry);

        string? itemCode = request.OwnBarcodes.FirstOrDefault(code => code.Length == layout.ItemCodeLength && code.All(char.IsAsciiDigit));
        Money price = perKg.Multiply(typed.NetWeightKg, request.Rounding);
        if (itemCode is null) return Refused(WeighedLabelProblem.NoItemCode, price, layout.ItemCodeLength);

        bool byWeight = layout.EmbeddedKind == EmbeddedDataKind.Weight;
        // With 3 value decimals, 1.2345 kg becomes 1234.5 and rounds away from zero to 1235.
        decimal carried = decimal.Round((byWeight ? typed.NetWeightKg : price.ToDecimal()) * Scale(layout.ValueDecimals), 0, MidpointRounding.AwayFromZero);
        string value = carried.ToString("0", CultureInfo.InvariantCulture);
        // At a value length of 4, 12.345 kg with 3 decimals gives 12345, five digits, and is
        // refused.
        if (value.Length > layout.ValueLength)
            return Refused(byWeight ? WeighedLabelProblem.WeightTooLarge : WeighedLabelProblem.PriceTooLarge, price, layout.ItemCodeLength);

        char[] digits = new string('0', layout.TotalLength).ToCharArray();
        layout.Prefix.CopyTo(0, digits, 0, Math.Min(layout.Prefix.Length, digits.Length));
        itemCode.CopyTo(0, digits, layout.ItemCodeOffset, itemCode.Length);
        value.PadLeft(layout.ValueLength, '0').CopyTo(0, digits, layout.ValueOffset, layout.ValueLength);
        // The check digit is computed over every digit but the last, then written into that last
        // place.
        if (layout.HasCheckDigit)
            digits[^1] = (char)('0' + BarcodeGenerator.Gs1CheckDigit(digits.AsSpan(0, digits.Length - 1)));

        return new WeighedLabel(WeighedLabelProblem.None, typed.NetWeightKg, perKg, price, new string(digits), layout.EmbeddedKind,
            typed.PackedOn, bestBefore, Digits: layout.ItemCodeLength);
    }

    /// <summary>
    /// Returns ten to the power of places; zero or negative places give 1.
    /// </summary>
    private static decimal Scale(int places)
    {
        decimal result = 1m;
        for (int i = 0; i < places; i++) result *= 10m;
        return result;
    }
}
