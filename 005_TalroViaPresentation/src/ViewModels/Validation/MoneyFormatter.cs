/*
 * Turns a Money value into display text after rounding it.
 */
using System.Globalization;

namespace TalroVia.Presentation.ViewModels.Validation;

public static class MoneyFormatter
{
    public static string FormatForDisplay(Money value, RoundingPolicy? roundingPolicy = null)
    {
        var rounded = (roundingPolicy ?? RoundingPolicy.Default()).Round(value);
        var sign = rounded.Minor < 0 ? "-" : string.Empty;
        var abs = Math.Abs(rounded.Minor);
        // N0 groups thousands without decimals; commas become periods, so minor value -1234567
        // displays as -1.234.567đ.
        var numeric = abs.ToString("N0", CultureInfo.GetCultureInfo("vi-VN")).Replace(',', '.');
        return $"{sign}{numeric}đ";
    }
}
