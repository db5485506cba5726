using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Threading;
using FluentIcons.Common;
using FluentIcons.Avalonia;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Views;

public sealed record PickerOption(
    object Key,
    string Title,
    string Detail = "",
    Symbol? Glyph = null,
    string Trailing = "",
    bool TrailingIsNegative = false,
    bool Plain = false,
    string Badge = "",
    StatusTone BadgeTone = StatusTone.Neutral,
    bool Pinned = false)
{
    /// <summary>
    /// Computed from Title on every read and never cached, so it always matches the current title.
    /// </summary>
    public string Initials => TextInitials.From(Title);
    public bool HasDetail => !string.IsNullOrEmpty(Detail);
    public bool HasBadge => !string.IsNullOrEmpty(Badge);
    public bool BadgeIsPositive => BadgeTone == StatusTone.Positive;
    public bool BadgeIsInfo => BadgeTone == StatusTone.Info;
    public bool BadgeIsWarn => BadgeTone == StatusTone.Warn;
    /// <summary>
    /// Initials are shown only when the row is not plain and has no glyph, so a glyph always takes
    /// precedence.
    /// </summary>
    public bool HasInitials => !Plain && Glyph is null;
    public bool IsPlain => Plain;
    /// <summary>
    /// A fallback so a bound icon always has a value; it is drawn only when HasInitials is false
    /// and the row is not plain.
    /// </summary>
    public Symbol GlyphSymbol => Glyph ?? Symbol.Circle;
    public bool HasTrailing => !string.IsNullOrEmpty(Trailing);
}
