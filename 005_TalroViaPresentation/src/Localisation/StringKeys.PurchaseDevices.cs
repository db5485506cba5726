/*
 * Supplies the goods-in serial panel's text keys as static fields. Each field is built once by
 * passing a fixed string under the "device.capture." prefix to ResourceKey.For, so callers name a
 * field and never spell the string themselves. C# runs these initialisers in textual order the
 * first time the class is used.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The goods-in serial panel's words, kept beside their code.
/// </summary>
public static class PurchaseDeviceStringKeys
{
    // The records line.
    public static readonly ResourceKey LineDevices = ResourceKey.For("device.capture.line_devices");
    public static readonly ResourceKey LineNoDevices = ResourceKey.For("device.capture.line_no_devices");

    /// <summary>
    /// After the "device.capture." prefix, words are joined with underscores, unlike the hyphenated
    /// orders keys. A new key here should use underscores to match its neighbours.
    /// </summary>
    public static readonly ResourceKey LineLink = ResourceKey.For("device.capture.line_link");
    public static readonly ResourceKey LineAnother = ResourceKey.For("device.capture.line_another");
    public static readonly ResourceKey LineAsk = ResourceKey.For("device.capture.line_ask");
    public static readonly ResourceKey LineSkipped = ResourceKey.For("device.capture.line_skipped");

    // The save's consequence line.
    public static readonly ResourceKey AddsDevices = ResourceKey.For("device.capture.adds_devices");
    public static readonly ResourceKey AddsBoth = ResourceKey.For("device.capture.adds_both");

    // The cost of each device.
    public static readonly ResourceKey CostEach = ResourceKey.For("device.capture.cost_each");

    // The order's own tile.
    public static readonly ResourceKey TileDevices = ResourceKey.For("device.capture.tile_devices");

    // The refused list.
    public static readonly ResourceKey RefusedDevices = ResourceKey.For("device.capture.refused_devices");
    /// <summary>
    /// RefusedDevices and RefusedCount each have a separate Quick key with its own string. Editing
    /// one wording leaves its Quick partner as it was, so changes to these keys are made in pairs.
    /// </summary>
    public static readonly ResourceKey RefusedCount = ResourceKey.For("device.capture.refused_count");
    public static readonly ResourceKey RefusedDevicesQuick = ResourceKey.For("device.capture.refused_devices_quick");
    public static readonly ResourceKey RefusedCountQuick = ResourceKey.For("device.capture.refused_count_quick");

    public static readonly ResourceKey RefusedPermission = ResourceKey.For("device.capture.refused_permission");
    public static readonly ResourceKey RefusedUnavailable = ResourceKey.For("device.capture.refused_unavailable");
    public static readonly ResourceKey RefusedAddDevices = ResourceKey.For("device.capture.refused_add_devices");
}
