using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One boolean per state, so a status dot binds to its "is this one"
/// question without a converter resource keyed to every enum member.
/// </summary>
public static class StatusStateConverters
{
    /// <summary>IsOk.</summary>
    public static IValueConverter IsOk { get; } = new StateMatch(StatusState.Ok);

    /// <summary>IsDegraded.</summary>
    public static IValueConverter IsDegraded { get; } = new StateMatch(StatusState.Degraded);

    /// <summary>IsFailed.</summary>
    public static IValueConverter IsFailed { get; } = new StateMatch(StatusState.Failed);

    /// <summary>IsUnknown.</summary>
    public static IValueConverter IsUnknown { get; } = new StateMatch(StatusState.Unknown);

    /// <summary>
    /// Each instance holds only its expected state, so one instance serves every binding that uses
    /// it.
    /// </summary>
    private sealed class StateMatch(StatusState expected) : IValueConverter
    {
        /// <summary>
        /// Any value that is not a StatusState, null included, yields false rather than a binding
        /// error.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is StatusState state && state == expected;

        /// <summary>
        /// Throws, so these converters only work in one-way bindings.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException("A status indicator is display-only.");
    }
}
