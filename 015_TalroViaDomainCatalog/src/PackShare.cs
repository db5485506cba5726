namespace TalroVia.Domain.Catalog;

/// <summary>
/// One row of a variant cell's pack share — the (level, count) pair the
/// <c>v1_2_30.02__variant_pack_share.sql</c> split table stores beside the bound barcode:
/// "this variant is packed at this level, this many units per pack".
/// </summary>
public readonly record struct PackShare(PackLevel Level, long Count);
