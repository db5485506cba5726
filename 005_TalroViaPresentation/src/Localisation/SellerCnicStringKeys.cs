using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The seller-identity CNIC strings: an OPTIONAL line beneath the supplier
/// fields.
/// </summary>
[EditionFeature(Feature.PurchasesVendorPayments)]
public static class SellerCnicStringKeys
{
    /// <summary>The CNIC field's control label.</summary>
    public static readonly ResourceKey CnicOnFile = ResourceKey.For("device.customer.cnic_on_file");

    /// <summary>The note shown when a CNIC is required.</summary>
    public static readonly ResourceKey CnicRequiredNote = ResourceKey.For("device.customer.cnic_required_note");

    /// <summary>The message shown when saving is blocked for a missing CNIC.</summary>
    public static readonly ResourceKey CnicSaveBlocked = ResourceKey.For("device.customer.cnic_save_blocked");
}
