/*
 * A templated control that carries a device's glyph, name, detail line, status text, status tone
 * and an actions slot as styled properties, with no logic of its own. Each CLR property only reads
 * or writes its registered styled property, so values can come from bindings, styles or local
 * sets, and the control template decides how they are shown.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Styling;
using FluentIcons.Common;

namespace TalroVia.Presentation.Views;

/// A row showing a device: a glyph, the name, a status and a detail
/// line, with the caller's own actions.
public sealed class DeviceRow : TemplatedControl
{
    /// <summary>
    /// Rows that never set Glyph fall back to a fixed default symbol rather than an empty one.
    /// </summary>
    public static readonly StyledProperty<Symbol> GlyphProperty =
        AvaloniaProperty.Register<DeviceRow, Symbol>(nameof(Glyph), (Symbol)239);
    public static readonly StyledProperty<string?> NameTextProperty =
        AvaloniaProperty.Register<DeviceRow, string?>(nameof(NameText));
    public static readonly StyledProperty<string?> DetailProperty =
        AvaloniaProperty.Register<DeviceRow, string?>(nameof(Detail));
    public static readonly StyledProperty<string?> StatusTextProperty =
        AvaloniaProperty.Register<DeviceRow, string?>(nameof(StatusText));
    /// <summary>
    /// A row with no tone set reports Neutral.
    /// </summary>
    public static readonly StyledProperty<StatusTone> StatusToneProperty =
        AvaloniaProperty.Register<DeviceRow, StatusTone>(nameof(StatusTone), StatusTone.Neutral);
    /// <summary>
    /// Typed as object so the caller can supply any content, such as a single button or a panel of
    /// several.
    /// </summary>
    public static readonly StyledProperty<object?> ActionsProperty =
        AvaloniaProperty.Register<DeviceRow, object?>(nameof(Actions));

    public Symbol Glyph { get => GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public string? NameText { get => GetValue(NameTextProperty); set => SetValue(NameTextProperty, value); }
    public string? Detail { get => GetValue(DetailProperty); set => SetValue(DetailProperty, value); }
    public string? StatusText { get => GetValue(StatusTextProperty); set => SetValue(StatusTextProperty, value); }
    public StatusTone StatusTone { get => GetValue(StatusToneProperty); set => SetValue(StatusToneProperty, value); }
    public object? Actions { get => GetValue(ActionsProperty); set => SetValue(ActionsProperty, value); }
}
