namespace TalroVia.Presentation.Localisation;

/// <summary>The status-bar chip's keys.</summary>
/// <remarks>
/// Explicit constants rather than strings pulled from a resource bundle at run time, so a
/// mistyped key fails the <c>Catalogue</c> test instead of showing English where Urdu was
/// meant.
/// </remarks>
public static class DataIntegrityStringKeys
{
    /// <summary>
    /// Each chip state has a label and a tooltip key, audit, stock and unchecked, so the tip can
    /// say more than the chip has room for.
    /// </summary>
    public static readonly ResourceKey ChipAudit = ResourceKey.For("status.integrity.audit");
    public static readonly ResourceKey ChipAuditTip = ResourceKey.For("status.integrity.audit.tip");
    public static readonly ResourceKey ChipStock = ResourceKey.For("status.integrity.stock");
    public static readonly ResourceKey ChipStockTip = ResourceKey.For("status.integrity.stock.tip");
    public static readonly ResourceKey ChipUnchecked = ResourceKey.For("status.integrity.unchecked");
    public static readonly ResourceKey ChipUncheckedTip = ResourceKey.For("status.integrity.unchecked.tip");
}
