/*
 * Builds a palette of theme brushes, font sizes and a corner radius by looking up named resources
 * from a control for its current theme variant. It substitutes fallbacks for anything missing and
 * records whether every lookup succeeded.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TalroVia.Presentation.Keyboard;

/// <summary>
/// Immutable view of a resolved token palette.
/// </summary>
public sealed record ShortcutCapPalette(
    IBrush Surface1, IBrush Surface2, IBrush Border, IBrush BorderStrong,
    IBrush WarningTint, IBrush Warning, IBrush WarningText,
    IBrush DangerTint, IBrush Danger, IBrush DangerText,
    IBrush Text1, IBrush Text2, IBrush Text3, IBrush Brand, IBrush BrandText,
    double CapFontSize, double SlotFontSize, CornerRadius Radius, bool IsCompact, bool IsComplete)
{
    public static ShortcutCapPalette Resolve(Control scope, bool compact)
    {
        ArgumentNullException.ThrowIfNull(scope);
        var complete = true;
        // Missing brushes fall back to transparent, so unresolved tokens draw nothing instead of
        // throwing.
        IBrush Brush(string key) => Value<IBrush>(key, Brushes.Transparent);
        // A lookup fails when the key is absent or its value is not a T; for example, a font size
        // stored as an int does not match double. Either way, complete becomes false and the
        // fallback is returned.
        T Value<T>(string key, T fallback)
        {
            if (scope.TryFindResource(key, scope.ActualThemeVariant, out var found) && found is T typed)
            {
                return typed;
            }

            complete = false;
            return fallback;
        }

        // Arguments are evaluated left to right, so complete is read only after all eighteen
        // lookups have run.
        return new ShortcutCapPalette(
            Brush("BrarivanSurface1Brush"), Brush("BrarivanSurface2Brush"), Brush("BrarivanBorderBrush"),
            Brush("BrarivanBorderStrongBrush"), Brush("BrarivanWarningTintBrush"), Brush("BrarivanWarningBrush"),
            Brush("BrarivanWarningTextBrush"), Brush("BrarivanDangerTintBrush"), Brush("BrarivanDangerBrush"),
            Brush("BrarivanDangerTextBrush"), Brush("BrarivanText1Brush"), Brush("BrarivanText2Brush"),
            Brush("BrarivanText3Brush"), Brush("BrarivanBrandBrush"), Brush("BrarivanBrandTextBrush"),
            Value(compact ? "BrarivanFontCaption" : "BrarivanFontBodyLarge", compact ? 12d : 16d),
            Value("BrarivanFontBody", 14d), Value<CornerRadius>("BrarivanRadiusControl", default),
            compact, complete);
    }
}
