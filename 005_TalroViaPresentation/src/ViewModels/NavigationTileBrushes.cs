/*
 * Turns a bound selection flag into a brush, looked up by key in the running application's
 * resources for its current theme variant. The two shared instances use the same selected key and
 * differ only in their resting key.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The navigation tile's foreground, by selection state, resolved from the
/// current theme's resources.
/// </summary>
public sealed class NavigationTileBrushes : IValueConverter
{
    public static NavigationTileBrushes Icon { get; } = new("BrarivanBrandTextBrush", "BrarivanText2Brush");

    public static NavigationTileBrushes Label { get; } = new("BrarivanBrandTextBrush", "BrarivanText3Brush");

    private readonly string _selected;

    private readonly string _resting;

    private NavigationTileBrushes(string selected, string resting)
    {
        _selected = selected;
        _resting = resting;
    }

    /// <summary>
    /// Only a boxed true picks the selected key. False, null or any other value picks the resting
    /// key.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Resolved rather than hard-coded, so it tracks the theme.
        var key = value is true ? _selected : _resting;
        // Returns null when no application is running, when the key is not found for the theme, or
        // when the resource is not an IBrush.
        return Avalonia.Application.Current is { } app
               && app.TryGetResource(key, app.ActualThemeVariant, out var brush)
            ? brush as IBrush
            : null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException("A navigation tile's brush is derived from its selection state and never sets it.");
}
