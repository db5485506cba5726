/*
 * Holds one static readonly ResourceKey for each string on the linking-shops screen, under
 * setup.integrations. The FBR and PRA cards each have the same four keys, and the tax card title
 * and coming_soon key are shared between them.
 */
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Every string the Setup › Linking shops screen shows, named once.
/// </summary>
public static class SetupIntegrationsStringKeys
{
    /// <summary>The screen's one lead-in line.</summary>
    public static readonly ResourceKey Intro = ResourceKey.For("setup.integrations.intro");

    /// <summary>
    /// CardTax uses the card. segment, unlike the per-card keys below.
    /// </summary>
    public static readonly ResourceKey CardTax = ResourceKey.For("setup.integrations.card.tax");

    /// <summary>Shared between the cards.</summary>
    public static readonly ResourceKey ComingSoon = ResourceKey.For("setup.integrations.coming_soon");

    // ── FBR ─────────────────────────────────────────────────────────────────
    public static readonly ResourceKey FbrLabel = ResourceKey.For("setup.integrations.fbr.label");
    public static readonly ResourceKey FbrLine = ResourceKey.For("setup.integrations.fbr.line");
    /// <summary>
    /// Each card has label, line, synonyms and accessible keys.
    /// </summary>
    public static readonly ResourceKey FbrSynonyms = ResourceKey.For("setup.integrations.fbr.synonyms");
    public static readonly ResourceKey FbrAccessible = ResourceKey.For("setup.integrations.fbr.accessible");

    // ── PRA ─────────────────────────────────────────────────────────────────
    public static readonly ResourceKey PraLabel = ResourceKey.For("setup.integrations.pra.label");
    /// <summary>
    /// The PRA block mirrors the FBR block key for key, so a further card would need the same four
    /// keys.
    /// </summary>
    public static readonly ResourceKey PraLine = ResourceKey.For("setup.integrations.pra.line");
    public static readonly ResourceKey PraSynonyms = ResourceKey.For("setup.integrations.pra.synonyms");
    public static readonly ResourceKey PraAccessible = ResourceKey.For("setup.integrations.pra.accessible");
}
