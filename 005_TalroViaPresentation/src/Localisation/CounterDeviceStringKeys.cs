using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The counter's words for one device being given — the warranty line under the
/// name and its battery, the held-device Automation name, and the row's pick
/// notices (the word shown is the thing picked) — by key. Module 2.
/// </summary>
[EditionFeature(Feature.DeviceInventory)]
public static class CounterDeviceStringKeys
{
    /// <summary>
    /// Battery and WarrantyTo make up the warranty line shown under the device's name at the
    /// counter.
    /// </summary>
    public static readonly ResourceKey Battery = ResourceKey.For("sales.device.battery");
    public static readonly ResourceKey WarrantyTo = ResourceKey.For("sales.device.warranty_to");
    /// <summary>
    /// The carrier notice has a separate form with PTA, so a device with that status gets its own
    /// wording.
    /// </summary>
    public static readonly ResourceKey NoticeCarrierPta = ResourceKey.For("sales.device.notice_carrier_pta");
    public static readonly ResourceKey NoticeCarrier = ResourceKey.For("sales.device.notice_carrier");
    public static readonly ResourceKey NoticeLocks = ResourceKey.For("sales.device.notice_locks");
    /// <summary>
    /// The two variant-moved keys tell a rebound apart from a removal, so the counter never words
    /// one as the other.
    /// </summary>
    public static readonly ResourceKey VariantMovedRebound = ResourceKey.For("sales.device.variant_moved_rebound");
    public static readonly ResourceKey VariantMovedRemoved = ResourceKey.For("sales.device.variant_moved_removed");
}
