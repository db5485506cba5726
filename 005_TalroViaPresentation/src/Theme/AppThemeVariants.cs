using Avalonia.Styling;

namespace TalroVia.Presentation.Theme;

/// <summary>
/// The product's own theme variants beyond Avalonia's Light and Dark.
/// </summary>
public static class AppThemeVariants
{
    /// <summary>
    /// Used while the host asks for high contrast; resources it doesn't define fall back to the
    /// Light ones.
    /// </summary>
    public static ThemeVariant HighContrast { get; } = new("HighContrast", ThemeVariant.Light);
}
