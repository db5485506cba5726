namespace TalroVia.Application.Printing;

/// <summary>
/// How a run of cells over the same colour on the secondary colour is drawn.
/// <para>
/// This is not a render detail. Some receipt printers look at the colour a raster is printed in and decide by themselves
/// whether to cut before receiving it - and a thin line, which is what a single ruled line at body resolution measures
/// as, looks like "this is a mark", so the printer cuts and spends the strip it is printing. The symptom that follows is
/// the printer cutting mid-page and then printing the seal on top of it. The rules in <see cref="MonochromeBitmap"/> are
/// what hold the output away from that measurement.
/// </para>
/// </summary>
public enum BoxStroke
{
    /// <summary>No stroke at all.</summary>
    None = 0,

    /// <summary>
    /// The plain ruled rule - a single row at body resolution. Empty at every smaller paper width, because at six dots to
    /// the millimetre a single row is one discarded row, and a "ruled" line the printer cannot measure has drawn zero
    /// lines. A lighter ruled rule does not fix this: what the printer measures is whether the strip holds anything
    /// distinct from the paper, and any colour written at near paper tone rounds back to zero.
    /// </summary>
    Light = 1,

    /// <summary>The stroke a <see cref="ReceiptRuleKind.BoxTop"/> and <see cref="ReceiptRuleKind.BoxBottom"/> draw with.</summary>
    Twin = 2,

    /// <summary>The heavy stroke an emphasised rule draws with.</summary>
    Heavy = 3,
}
