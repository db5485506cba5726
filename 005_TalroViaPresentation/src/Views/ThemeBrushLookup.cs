using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace TalroVia.Presentation.Views;

/// <summary>Turns a brush's resource key (a tile colour, a tone) into the brush the current theme holds under it.</summary>
public sealed class ThemeBrushLookup : IValueConverter
{
    public static ThemeBrushLookup Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string { Length: > 0 } key || Avalonia.Application.Current is not { } application)
        {
            return null;
        }

        return application.TryFindResource(key, application.ActualThemeVariant, out var found) ? found as IBrush : null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
