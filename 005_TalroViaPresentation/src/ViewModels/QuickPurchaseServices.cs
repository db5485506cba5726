using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Parties;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.DeviceCapture;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The operations the quick-purchase dialogue needs — the recorder, the preview, the search
/// and the supplier lookups.</summary>
/// <param name="Currency">The currency a countable adjustment is valued in.</param>
[EditionFeature(Feature.Purchasing)]
public sealed record QuickPurchaseServices(
    RecordPurchaseOperation Record, PreviewQuickPurchaseOperation Preview,
    ProductSearchOperation Search, PurchasingOperations Purchasing,
    /// <summary>The tills' catalogue gate.</summary>
    ICounterCatalogEntry Catalogue,
    /// <summary>Every place the pad reads from — the suppliers, their debit, the routes and guest
    /// capabilities.</summary>
    IQuickPurchaseSources Sources,
    /// <summary>The book — only the customer quick-create writes it.</summary>
    IActorSource Actors,
    Func<PurchasesIntent, bool> Route, Func<NavigationDestination, bool> CanOpen,
    Func<Guid> NewClientKey, Func<Guid> LocationUid, Currency Currency,
    BecomeSupplierOperation? BecomeSupplier = null, IProductPicking? Picking = null,
    PaySupplierOperation? PayCredit = null, ViewSupplierPayableOperation? Payable = null,
    CreateCustomerOperation? NewCustomer = null,
    /// <summary>The scan panel's Receipt tab — the dialogue flips to it. <c>null</c> when there is none.</summary>
    IDeviceCapturePanel? DeviceCapture = null,
    /// <summary>Checks a receipt's serials against units already sold.</summary>
    IKnownDeviceLookup? KnownDevices = null,
    /// <summary>The variants of a style — the Stock sheet the all-variants picker reads.</summary>
    IParentVariantSource? ParentVariants = null,
    bool ExpiryInBuild = false,
    /// <summary>This tenant's carry-forward of the product's buy prices — the pad suggests the last price
    /// per product for the supplier in view, but only when the tenant turned it on. <c>null</c> off.</summary>
    IPurchasePrices? Prices = null,
    /// <summary>Reads the tenant's carry-forward switch fresh on every line added.</summary>
    Func<PurchasePriceSettings>? PriceSettings = null,
    /// <summary>The book's price templates.</summary>
    ILibraryPicking? Library = null,
    /// <summary>Raised once the receipt has committed, so the open tills' counters drop their
    /// remembered catalogue.</summary>
    Action? CatalogueChanged = null,
    /// <summary>Whether the books have the cash to settle the supplier leg right now.</summary>
    IFundsGuidance? FundsGuidance = null);
