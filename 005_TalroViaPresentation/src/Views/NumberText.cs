/*
 * Turns a bound number into invariant-culture text and parses edited text back into a decimal, int
 * or long, including their nullable forms. Text that fails to parse, or any other target type,
 * yields DoNothing so the source keeps its value.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace TalroVia.Presentation.Views;

/// <summary>Two-way text binding for an invariant number.
/// Text that does not parse leaves the source as it is.</summary>
public sealed class NumberText : IValueConverter
{
    public static readonly NumberText Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null)
        {
            return string.Empty;
        }

        // Invariant formatting keeps the point as the separator, so 1.5m shows as "1.5" under any
        // culture, matching what ConvertBack parses.
        return value is IFormattable formattable
            ? formattable.ToString(null, CultureInfo.InvariantCulture)
            : value.ToString() ?? string.Empty;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        string text = (value as string ?? string.Empty).Trim();
        Type underlying = Nullable.GetUnderlyingType(targetType) ?? targetType;
        bool isNullable = Nullable.GetUnderlyingType(targetType) is not null;

        // A lone "." is treated like an emptied field instead of falling through as unparsable
        // text.
        if (text.Length == 0 || text == ".")
        {
            // parameter "keep": an emptied field leaves the source as it is.
            return parameter is string mode && mode == "keep"
                ? BindingOperations.DoNothing
                : isNullable ? null : Zero(underlying);
        }

        // Only a decimal point is allowed: "12.50" gives 12.50m, while "-3" or "1,000" fall
        // through to DoNothing.
        if (underlying == typeof(decimal) && decimal.TryParse(
            text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal d))
        {
            return d;
        }

        // NumberStyles.None accepts digits only, so "1.5" or "-2" leave an int source unchanged.
        if (underlying == typeof(int) && int.TryParse(
            text, NumberStyles.None, CultureInfo.InvariantCulture, out int i))
        {
            return i;
        }

        if (underlying == typeof(long) && long.TryParse(
            text, NumberStyles.None, CultureInfo.InvariantCulture, out long l))
        {
            return l;
        }

        return BindingOperations.DoNothing;
    }

    private static object Zero(Type target) =>
        target == typeof(decimal) ? 0m : target == typeof(long) ? 0L : (object)0;
}
