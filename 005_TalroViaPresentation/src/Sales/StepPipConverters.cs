using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace TalroVia.Presentation.Sales;

/// <summary>
/// Converts a flow's current step index into a step pip's fill state.
/// </summary>
/// <remarks>
/// The pip's parameter carries its own position as a string, so one template serves every pip.
/// <para>
/// Each converter answers one question about the same shape:
/// <list type="bullet">
///   <item><description><see cref="IsDone"/> — true for pips already passed.</description></item>
///   <item><description><see cref="IsCurrent"/> — true for the pip the flow is on now.</description></item>
/// </list>
/// A step that is neither done nor current is a pending pip; the pip's <c>Classes</c> path handles
/// that with triggers rather than with a Boolean, so no converter is needed for it.
/// </para>
/// </remarks>
public static class StepPipConverters
{
    /// <summary>True when the pip's position precedes the current step.</summary>
    public static readonly IValueConverter IsDone = new PositionMatch(isDone: true);

    /// <summary>True when the pip's position is the current step.</summary>
    public static readonly IValueConverter IsCurrent = new PositionMatch(isDone: false);

    private sealed class PositionMatch(bool isDone) : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Three kinds of input all yield false, which draws the pip as not done and not
            // current, and so as pending. These are a bound value that is not an int (for example
            // null before the flow names a step), a missing parameter, and a parameter that is not
            // an invariant-culture integer. A pip with a mistyped position therefore renders
            // pending instead of throwing during binding.
            if (value is not int current
                || parameter is not string text
                || !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pip))
            {
                // A boxed false is returned rather than null. A Boolean target such as a Classes
                // binding then gets a real value instead of falling back to its default.
                return false;
            }

            // Positions and the current index share the same base. With current = 2, pips "0" and
            // "1" are done, pip "2" is current, and pip "3" is neither. With current = 0, no pip
            // is done.
            return isDone ? pip < current : pip == current;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException("A step pip is display-only.");
    }
}
