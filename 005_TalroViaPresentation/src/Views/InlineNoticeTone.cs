namespace TalroVia.Presentation.Views;

/// <summary>
/// The tone an inline notice speaks in, carried down to the children that colour their own part — the headline ink and
/// the glyph mark — so a single property set on the control changes every copy of the notice a screen holds at once.
/// </summary>
public enum InlineNoticeTone { Info, Positive, Warning, Danger, Neutral }
