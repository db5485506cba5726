namespace TalroVia.Presentation.Views;

/// <summary>
/// The five measures a Setup screen's pieces sit inside — named here so a page states its
/// intent rather than restating a number.
/// </summary>
/// <remarks>
/// The effective measure is <c>min(this, max(largest floor among the pieces, available width
/// × 0.85))</c>; a screen never passes a different number beside one of these.
/// </remarks>
public enum SetupWidth
{
    /// <summary>520 DIP — the Welcome form.</summary>
    Form,

    /// <summary>640 DIP — Company, and any single-section setup screen.</summary>
    Wide,

    /// <summary>720 DIP — shop address and the format row; no section is allowed to be this wide.</summary>
    TwoColumn,

    /// <summary>830 DIP — the Feature Switches panel rows and the working-day chip row.</summary>
    Panels,

    /// <summary>920 DIP — tile geometry beside a card.</summary>
    TilesBesideCard
}
