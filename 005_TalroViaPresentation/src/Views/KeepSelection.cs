using Avalonia.Data;
using Avalonia.Data.Converters;

namespace TalroVia.Presentation.Views;

/// <summary>Keeps a two-way SelectedItem binding from pushing a cleared selection back to the source as null.</summary>
public sealed class KeepSelection : IValueConverter
{
    public static readonly KeepSelection Instance = new();

    /// <summary>
    /// Passes the selection to the control unchanged; only the way back to the source is filtered.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, global::System.Globalization.CultureInfo culture) => value;

    /// <summary>To the source, a null is a change - DoNothing is what keeps a caller-side null off the list.</summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, global::System.Globalization.CultureInfo culture) =>
        value ?? BindingOperations.DoNothing;
}
