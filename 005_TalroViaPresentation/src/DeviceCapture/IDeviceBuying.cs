using TalroVia.Application.Customers;
using TalroVia.Application.Parties;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Domain.Procurement;

namespace TalroVia.Presentation.DeviceCapture;

/// <summary>The buying-ledger seam: the walk-in path by which second-hand devices are bought into stock.</summary>
[EditionFeature(Feature.DeviceRetail)]
public interface IDeviceBuying
{
    /// <summary>The sellers the page offers.</summary>
    DeviceSellers Sellers(bool personMayOfferCustomers);

    /// <summary>What one buy pays with.</summary>
    DeviceBuyingPayment Payment();

    /// <summary>The seller's open device orders.</summary>
    Task<IReadOnlyList<DeviceOrderChoice>> OpenOrdersAsync(UserActor actor, Guid supplierUid,
                                                            CancellationToken cancellationToken);

    /// <summary>Resolves the chosen seller.</summary>
    Task<SellerResolution> ResolveSellerAsync(UserActor actor, SellerChoice choice, string cnic, string address,
                                              CancellationToken cancellationToken);

    /// <summary>Buys the lines into stock, settling <see cref="DeviceBuy.OrderUid"/>'s order when one is linked.</summary>
    Task<DeviceBuyResult> BuyAsync(UserActor actor, DeviceBuy buy, CancellationToken cancellationToken);

    /// <summary>The guard's judgement of the lines about to be committed. Null when no judgement is made.</summary>
    Task<PurchaseOutcome?> JudgeDevicesAsync(IReadOnlyList<DeviceBuyLine> lines, Guid locationUid,
                                             bool fromCustomer, CancellationToken cancellationToken) =>
        Task.FromResult<PurchaseOutcome?>(null);

    /// <summary>New-customer sub-page plumbing, re-exported.</summary>
    CreateCustomerOperation NewCustomer { get; }

    /// <summary>
    /// Edits an existing customer on the same sub-page as NewCustomer; the customer to load comes
    /// from CustomerForEdit.
    /// </summary>
    EditCustomerOperation EditCustomer { get; }

    /// <summary>
    /// The customer's current details to prefill the edit page, or null when there are none for
    /// that uid.
    /// </summary>
    CustomerEdit? CustomerForEdit(Guid customerUid);
}
