namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The currency restart notice's heading, body and confirm
/// ("a short, honest notice"). The body states the fact the masters
/// surface never states twice — the money shown says what it means only once the
/// app restarts — and the single action leaves.
/// </summary>
public static class CurrencyStringKeys
{
    /// <summary>
    /// The heading, body and single close action of the notice.
    /// </summary>
    public static readonly ResourceKey RestartHeading = ResourceKey.For("currency.restart.heading");
    public static readonly ResourceKey RestartBody = ResourceKey.For("currency.restart.body");
    public static readonly ResourceKey RestartClose = ResourceKey.For("currency.restart.close");
}
